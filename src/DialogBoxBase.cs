using System.Threading.Tasks;
using Godot;

/// <summary>
/// A modal dialog; its content sits under a CanvasLayer child named "Layer".
/// </summary>
public partial class DialogBoxBase : Control
{
    public void CloseDialog()
    {
        QueueFree();
    }

    /// <summary>
    /// Completes once the dialog has closed and left the tree.
    /// </summary>
    public async Task WaitForClose()
    {
        await ToSignal(this, Node.SignalName.TreeExited);
    }
}
