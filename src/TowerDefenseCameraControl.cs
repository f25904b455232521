using Godot;

/// <summary>
/// Holds the battle camera, which starts at the world's top-left corner; dragging with the mouse
/// pans it and the wheel zooms it.
/// </summary>
public partial class TowerDefenseCameraControl : Node2D
{
    public readonly Camera2D camera = new() { AnchorMode = Camera2D.AnchorModeEnum.FixedTopLeft };

    public override void _Ready() => AddChild(camera);

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventMouseMotion motion && (motion.ButtonMask & MouseButtonMask.Left) != 0)
            camera.Position -= motion.Relative / camera.Zoom;
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel)
            camera.Zoom *= wheel.ButtonIndex == MouseButton.WheelUp ? 1.1f : 1 / 1.1f;
    }
}
