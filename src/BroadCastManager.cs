using Godot;

/// <summary>
/// Short messages that float up the middle of the screen and fade.
/// </summary>
public partial class BroadCastManager : Node
{
    public static BroadCastManager Instance { get; private set; }

    private CanvasLayer _layer;
    private LabelSettings _floatSettings;

    public override void _EnterTree()
    {
        Instance = this;
        ProcessMode = ProcessModeEnum.Always;
        _layer = new CanvasLayer { Layer = 110 };
        AddChild(_layer);
    }

    /// <summary>
    /// Builds the shared text style ahead, so the first message does not stall a frame.
    /// </summary>
    public void PrepareFloat()
    {
        _floatSettings ??= new LabelSettings { FontSize = 24, OutlineSize = 4, OutlineColor = Colors.Black };
    }

    public void BroadCastFloatCreate(string text, Color color)
    {
        PrepareFloat();
        var size = GetViewport().GetVisibleRect().Size;
        var label = new Label
        {
            Text = text,
            LabelSettings = _floatSettings,
            Modulate = color,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Position = new Vector2(0, size.Y * 0.5f),
            Size = new Vector2(size.X, 40),
        };
        _layer.AddChild(label);
        var tween = label.CreateTween().SetParallel();
        tween.TweenProperty(label, "position:y", label.Position.Y - 80, 1.5);
        tween.TweenProperty(label, "modulate:a", 0f, 1.5).SetDelay(0.5);
        tween.Chain().TweenCallback(Callable.From(label.QueueFree));
    }
}
