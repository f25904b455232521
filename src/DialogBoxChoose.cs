using Godot;

/// <summary>
/// A yes/no question; choosing yes raises OnChooseTrue, and either choice closes the dialog.
/// </summary>
public partial class DialogBoxChoose : DialogBoxBase
{
    public delegate void ChooseTrueEventHandler();

    public event ChooseTrueEventHandler OnChooseTrue;

    public string text
    {
        get => GetNode<Label>("%Text").Text;
        set => GetNode<Label>("%Text").Text = value;
    }

    public override void _Ready()
    {
        GetNode<BaseButton>("%TrueButton").Pressed += TrueButtonPressed;
        GetNode<BaseButton>("%FalseButton").Pressed += CloseDialog;
    }

    public void TrueButtonPressed()
    {
        OnChooseTrue?.Invoke();
        CloseDialog();
    }
}
