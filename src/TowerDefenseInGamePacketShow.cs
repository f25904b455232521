using System;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// A seed packet card: in the seed bank or dropped on the field. It shows its character and
/// cost, cools down after use and is picked by clicking it.
/// </summary>
public partial class TowerDefenseInGamePacketShow : Node2D
{
    /// <summary>One cell a picked packet goes to, with the character it is placed on.</summary>
    public sealed class ColumnPlacement(Vector2I gridPos, TowerDefenseCharacter host, string kind)
    {
        public Vector2I GridPos { get; } = gridPos;
        public TowerDefenseCharacter Host { get; } = host;
        public string Kind { get; } = kind;
    }

    [Export] public Vector2 cardSize = new(50, 70);
    [Export] public double coldDownTime = 7.5;
    [Export] public Label costLabel;

    public TowerDefensePacketConfig config;
    public readonly MoveComponent moveComponent = new();
    /// <summary>Drawn only: not clickable and not part of the battle.</summary>
    public bool onlyDraw = true;
    public bool showCost = true;
    public bool useCost = true;
    /// <summary>Freed after it has been planted once (dropped packets).</summary>
    public bool plantOnce;
    public bool start;
    public bool select;
    /// <summary>A dropped packet lives aliveTime seconds.</summary>
    public bool alive;
    public double aliveTime;
    /// <summary>Seconds of cooldown left.</summary>
    public double coldDownTimer;

    public event Action<TowerDefenseInGamePacketShow> OnPressed;

    private double _height;
    private AdobeAnimateSprite _sprite;

    public EconomyAccountId SunAccountId { get; private set; }
    public bool HasSunAccount => SunAccountId.IsValid;

    /// <summary>Height the card falls back to after it was thrown.</summary>
    public double height
    {
        get => _height;
        set
        {
            _height = value;
            moveComponent.floorY = GlobalPosition.Y + (float)value;
        }
    }

    public override void _Ready()
    {
        AddChild(moveComponent);
    }

    /// <summary>The packet's cost as the mods quote it: the legacy cost hook, then the card cost modifier.</summary>
    public long Cost
    {
        get
        {
            if (!IsInstanceValid(config)) return 0;
            long cost = config.GetCost(false);
            var hooks = ValriLioRuntimeSession.Current?.Hooks;
            if (hooks?.HasHandlers(ValriLioHookPoints.PlantCost.Id) == true)
                cost = hooks.Run(ValriLioHookPoints.PlantCost, new ValriLioPlantCostRequest { Packet = config, Cost = cost }, request => request.Cost);
            return !ValriLioExtensions.HasHandlers(ValriLioCardPoints.Cost.Id) ? cost
                : ValriLioExtensions.Modify(ValriLioCardPoints.Cost, new(ValriLioCards.GetHandle(this), config.saveKey ?? "", cost)).Cost;
        }
    }

    public void Init(TowerDefensePacketConfig packetConfig)
    {
        config = packetConfig;
        if (IsInstanceValid(_sprite)) _sprite.QueueFree();
        _sprite = TowerDefenseManager.GetPacketSprite(config);
        if (_sprite != null) AddChild(_sprite);
        costLabel ??= GetNodeOrNull<Label>("%Cost");
        if (IsInstanceValid(costLabel))
        {
            costLabel.Text = Cost.ToString();
            costLabel.Visible = showCost;
        }
    }

    /// <summary>
    /// Makes the card usable; a card that is not started yet cools down first.
    /// </summary>
    public void StartInit()
    {
        if (IsInstanceValid(costLabel)) costLabel.Visible = showCost;
        ValriLioPresentation.MountCard(this);
        if (start) return;
        coldDownTimer = ValriLioExtensions.Modify(ValriLioCardPoints.Cooldown, new(ValriLioCards.GetHandle(this), config?.saveKey ?? "", GetCooldown(true), true)).Seconds;
    }

    /// <summary>
    /// The seconds a card cools down: the packet copy's override when set, else the card's own
    /// time, times the map's scale for the packet's type.
    /// </summary>
    public static double ChooseCooldown(double overrideSeconds, double cardSeconds, double mapScale) =>
        (overrideSeconds >= 0 ? overrideSeconds : cardSeconds) * mapScale;

    /// <summary>The card's cooldown after use, or at the start of the battle with starting.</summary>
    public double GetCooldown(bool starting) => !IsInstanceValid(config) ? coldDownTime
        : ChooseCooldown(starting ? config.overrideStartingCooldown : config.overridePacketCooldown, coldDownTime,
            TowerDefenseManager.ApplyMapPacketCooldownRules(config._GetType(), 1, config.characterConfig));

    public bool TryBindSunAccount(EconomyAccountId accountId)
    {
        if (!accountId.IsValid || !TowerDefenseManager.Instance.TryGetSun(accountId, out _)) return false;
        SunAccountId = accountId;
        return true;
    }

    public EconomyAccountId CostAccountId => HasSunAccount ? SunAccountId : TowerDefenseManager.Instance.GetLocalSunAccountId();

    /// <summary>Ready, not cooling down and affordable.</summary>
    public bool IsAvailable =>
        !onlyDraw && coldDownTimer <= 0 && (!useCost || TowerDefenseManager.Instance.CanAffordSun(CostAccountId, Cost));

    public bool CanUseFromMod() => IsAvailable && !select;

    public ValriLioCardState GetModCardState() =>
        new(ValriLioCards.GetHandle(this), config?.saveKey ?? "", Cost, coldDownTimer, GetCooldown(false), coldDownTimer > 0, IsAvailable, select);

    /// <summary>
    /// Called once the packet has been planted: pays its cost and cools down, or frees a
    /// one-use packet.
    /// </summary>
    public void Used()
    {
        select = false;
        if (useCost) TowerDefenseManager.Instance.TrySpendSun(CostAccountId, Cost);
        ValriLioCards.Notify(this, "used");
        if (plantOnce)
        {
            ValriLioCards.Unbind(this);
            QueueFree();
            return;
        }
        coldDownTimer = ValriLioExtensions.Modify(ValriLioCardPoints.Cooldown, new(ValriLioCards.GetHandle(this), config?.saveKey ?? "", GetCooldown(false), false)).Seconds;
    }

    public override void _Process(double delta)
    {
        if (onlyDraw) return;
        // An apple's pause stops the cooldowns too.
        if (coldDownTimer > 0 && TowerDefenseManager.Instance?.pausePacket != true)
        {
            coldDownTimer = Math.Max(0, coldDownTimer - delta);
            if (coldDownTimer == 0) ValriLioCards.Notify(this, "ready");
        }
        Modulate = IsAvailable || select ? Colors.White : new Color(0.6f, 0.6f, 0.6f);
        if (!alive || select) return;
        aliveTime -= delta;
        if (aliveTime <= 0)
        {
            ValriLioCards.Unbind(this);
            QueueFree();
        }
        // Blinks during its last three seconds.
        else if (aliveTime < 3) Visible = (int)(aliveTime * 5) % 2 == 0;
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (onlyDraw || @event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return;
        if (!new Rect2(GlobalPosition - cardSize * 0.5f, cardSize).HasPoint(GetGlobalMousePosition())) return;
        GetViewport().SetInputAsHandled();
        OnPressed?.Invoke(this);
    }
}
