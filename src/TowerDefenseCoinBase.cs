using Godot;

/// <summary>
/// A pickup dropped on the battlefield: it is tossed, lands, waits to be collected (click or
/// magnet) and expires after a while. Coins credit their num to the coin bank.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCoinBase : TowerDefenseGroundItemBase
{
    [Export] public long num = 10;
    [Export] public double lifeTime = 10;
    [Export] public AdobeAnimateSprite sprite;
    // The area around the pickup that a click collects it in.
    [Export] public Vector2 collectSize = new(60, 60);

    public bool canMagnet = true;
    public bool isCollect;
    public bool die;
    /// <summary>Set once the pickup's value has been credited.</summary>
    public bool CollectionCredited;
    public Timer dieDownTimer;
    /// <summary>The handler of the drop's config, set when the drop is created.</summary>
    public DropItemHandler handler;

    private Vector2 _velocity;
    private double _gravity;
    private float _landY;
    private bool _landed = true;

    public virtual string GetGroupName() => "Coin";

    /// <summary>The pool the pickup was popped from, set when it is created.</summary>
    public ObjectManagerConfig.OBJECT poolKey = ObjectManagerConfig.OBJECT.NOONE;

    /// <summary>The pool the pickup returns to; NOONE frees it instead.</summary>
    public virtual ObjectManagerConfig.OBJECT GetPoolKey() => poolKey;

    public override void _Ready()
    {
        base._Ready();
        AddToGroup(GetGroupName());
        sprite ??= GetNodeOrNull<AdobeAnimateSprite>("%Sprite");
        dieDownTimer = new Timer { OneShot = true, WaitTime = lifeTime };
        AddChild(dieDownTimer);
        OnReady();
    }

    /// <summary>Coins expire when their life timer runs out.</summary>
    public virtual void OnReady() => dieDownTimer.Timeout += DieDown;

    /// <summary>Resets the state a pooled pickup carries over from its last use.</summary>
    public virtual void OnRefresh() { }

    /// <summary>
    /// Tosses the pickup with velocity under gravity; it lands height below where it started.
    /// </summary>
    public void Init(double height, Vector2 velocity, double gravity)
    {
        isCollect = die = CollectionCredited = false;
        Visible = true;
        Modulate = Colors.White;
        OnRefresh();
        _velocity = velocity;
        _gravity = gravity;
        _landY = GlobalPosition.Y + (float)height;
        _landed = velocity == Vector2.Zero && gravity == 0;
        if (_landed) OnLanded();
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        if (_landed || isCollect || die) return;
        Move(delta);
    }

    /// <summary>
    /// One step of the toss; lands once falling at or below the landing line.
    /// </summary>
    protected virtual void Move(double delta)
    {
        _velocity.Y += (float)(_gravity * delta);
        GlobalPosition += _velocity * (float)delta;
        if (_velocity.Y < 0 || GlobalPosition.Y < _landY) return;
        GlobalPosition = new Vector2(GlobalPosition.X, _landY);
        OnLanded();
    }

    protected void OnLanded()
    {
        _landed = true;
        if (ShouldAutoCollect()) Collection();
        else dieDownTimer?.Start(lifeTime);
    }

    /// <summary>Whether the pickup collects itself as soon as it lands.</summary>
    public virtual bool ShouldAutoCollect() => handler?.ShouldAutoCollect() ?? false;

    /// <summary>Runs once when collection starts, before the value is credited.</summary>
    public virtual void OnCollectStart() { }

    /// <summary>Credits the pickup's value; coins add num to the coin bank.</summary>
    protected virtual void Credit()
    {
        if (handler != null) handler.OnCollect(GlobalPosition, num);
        else TowerDefenseManager.Instance.AddCoin(num);
    }

    /// <summary>
    /// Credits the pickup once and flies it to the top-left bank before it is recycled.
    /// </summary>
    public override void Collection()
    {
        if (die || isCollect) return;
        isCollect = true;
        dieDownTimer?.Stop();
        OnCollectStart();
        Credit();
        CollectionCredited = true;
        var tween = CreateTween();
        tween.TweenProperty(this, "global_position", GetViewport().GetCanvasTransform().AffineInverse() * new Vector2(40, 40), 0.6)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
        tween.TweenCallback(Callable.From(Recycle));
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (isCollect || die || !@event.IsActionPressed("Press")) return;
        if (!new Rect2(GlobalPosition - collectSize * 0.5f, collectSize).HasPoint(GetGlobalMousePosition())) return;
        GetViewport().SetInputAsHandled();
        Collection();
    }

    /// <summary>
    /// Natural expiry: the pickup fades out and is recycled.
    /// </summary>
    public virtual void DieDown()
    {
        if (isCollect || die) return;
        die = true;
        var tween = CreateTween();
        tween.TweenProperty(this, "modulate:a", 0.0, 0.5);
        tween.TweenCallback(Callable.From(Recycle));
    }

    protected void Recycle()
    {
        var key = GetPoolKey();
        if (key == ObjectManagerConfig.OBJECT.NOONE) QueueFree();
        else ObjectManager.PoolPush(key, this);
    }
}
