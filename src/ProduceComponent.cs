using Godot;

/// <summary>
/// Produces sun (of produceType) from its character every produceInterval while it is alive.
/// </summary>
public class ProduceComponent : CharacterComponentRuntime
{
    public float produceInterval = 24f;
    public int num = 25;
    public string produceType = "Sun";
    private double _time;

    protected override void OnBound()
    {
        if (ComponentDefinition is not ProduceComponentDefinition definition)
            return;
        produceInterval = definition.produceInterval;
        num = definition.num;
        produceType = definition.produceType;
        // The first product comes sooner, as with a freshly planted sunflower.
        _time = produceInterval * definition.firstProduceShare;
    }

    /// <summary>Drops num of produceType at pos, hopping off to a side.</summary>
    public void Create(Vector2 pos, int count)
    {
        var manager = TowerDefenseManager.Instance;
        if (!Alive || IsReleased || count <= 0 || !GodotObject.IsInstanceValid(manager) || !TowerDefenseManager.HasGameplayAuthority)
            return;
        var range = ResourceSpawnComponentDefinition.DefaultRandomVelocityXRange;
        var velocity = new Vector2((float)GD.RandRange(range.X, range.Y), -300);
        // A plant with no economy owner (restored, spawned by another) makes sun for the local account.
        var account = Owner.HasEconomyOwner ? Owner.EconomyOwnerAccountId : manager.GetLocalSunAccountId();
        const TowerDefenseEnum.SUN_MOVING_METHOD gravity = TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY;
        switch (produceType)
        {
            case "BrainSun": manager.BrainSunCreate(account, pos, count, gravity, 0, velocity); break;
            case "JalaSun": manager.JalapenoSunCreate(account, pos, count, gravity, 0, velocity); break;
            case "QXSun": manager.QXSunCreate(account, pos, count, gravity, 0, velocity); break;
            case "MagicSun": manager.MagicSunCreate(account, pos, count, gravity, 0, velocity); break;
            case "DoomSun": manager.DoomSunCreate(account, pos, count, gravity, 0, velocity); break;
            case "IceSun": manager.IceSunCreate(account, pos, count, gravity, 0, velocity); break;
            default: manager.SunCreate(account, pos, count, gravity, 0, velocity); break;
        }
    }

    protected override void OnPhysicsProcess(double delta)
    {
        if (Owner.IsDie() || Owner.IsSleep())
            return;
        _time -= delta;
        if (_time > 0)
            return;
        _time = produceInterval;
        Create(Owner.GetLogicalGlobalPosition(), num);
    }
}
