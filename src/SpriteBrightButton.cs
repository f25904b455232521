using System;
using Godot;

/// <summary>
/// A picture that works as a button: a flat button over it takes the clicks, and the picture
/// brightens while hovered. With autoSize the button follows the picture's size.
/// </summary>
public partial class SpriteBrightButton : TextureRect
{
    [Export] public bool autoSize;
    [Export] public bool PlayDefaultPressSound { get; set; } = true;

    public Button button { get; private set; }

    public event Action OnPressed;

    public override void _Ready()
    {
        button = new Button { Name = "Button", Flat = true, FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand, Size = Size };
        AddChild(button);
        button.Pressed += () =>
        {
            if (PlayDefaultPressSound) AudioManager.Instance.AudioPlay("ButtonClick");
            OnPressed?.Invoke();
        };
        button.MouseEntered += () => Modulate = new Color(1.3f, 1.3f, 1.3f);
        button.MouseExited += () => Modulate = Colors.White;
        if (autoSize) Resized += () => button.Size = Size;
    }
}
