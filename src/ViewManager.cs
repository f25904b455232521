using Godot;

/// <summary>
/// Screen-wide feedback: camera shakes and full-screen colour flashes.
/// </summary>
public partial class ViewManager : Node
{
    public static ViewManager Instance { get; private set; }

    private ColorRect _blink;
    private Tween _blinkTween;
    private int _shakeRun;
    private Transform2D? _shakeOrigin;

    public override void _EnterTree()
    {
        Instance = this;
        var layer = new CanvasLayer { Layer = 100 };
        _blink = new ColorRect { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _blink.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_blink);
        AddChild(layer);
    }

    /// <summary>
    /// Shows color over the whole screen for duration seconds; with fade it fades out over that time.
    /// </summary>
    public void FullScreenColorBlink(Color color, double duration = 0.2, bool fade = false)
    {
        _blinkTween?.Kill();
        _blink.Color = color;
        _blink.Modulate = Colors.White;
        _blink.Visible = true;
        _blinkTween = CreateTween();
        if (fade) _blinkTween.TweenProperty(_blink, "modulate:a", 0f, duration);
        else _blinkTween.TweenInterval(duration);
        _blinkTween.TweenCallback(Callable.From(() => _blink.Visible = false));
    }

    /// <summary>
    /// Moves the view back and forth along direction by strength pixels, times swings of interval
    /// seconds each, then puts it back.
    /// </summary>
    public async void CameraShake(Vector2 direction, double strength, double interval, int times = 2)
    {
        var viewport = GetViewport();
        // A newer shake takes over; the older one stops without touching the view.
        int run = ++_shakeRun;
        Vector2 step = direction.Normalized() * (float)strength;
        _shakeOrigin ??= viewport.CanvasTransform;
        Transform2D origin = _shakeOrigin.Value;
        for (int i = 0; i < times * 2 && run == _shakeRun; i++)
        {
            viewport.CanvasTransform = origin.Translated(i % 2 == 0 ? step : -step);
            await ToSignal(GetTree().CreateTimer(interval, false), SceneTreeTimer.SignalName.Timeout);
        }
        if (run != _shakeRun) return;
        viewport.CanvasTransform = origin;
        _shakeOrigin = null;
    }
}
