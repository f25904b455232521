using Godot;

/// <summary>
/// The menus' texture button with a caption; text is a translation key shown by the label.
/// </summary>
public partial class MainButton : TextureButton
{
    [Export] public Label label;

    public string text
    {
        get => label.Text;
        set => label.Text = value;
    }
}
