using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// A sun drop. Collecting it credits its value to the owning account's sun ledger.
/// </summary>
[GlobalClass]
public partial class TowerDefenseSunBase : TowerDefenseCoinBase
{
    public long sunNum = 25;
    public bool autoCollect;
    public EconomyAccountId accountId = EconomyAccountId.Local;
    public SunDropOwnershipPolicy ownershipPolicy;
    public ValriLioSunSource attribution;

    private TowerDefenseEnum.SUN_MOVING_METHOD _movingMethod;
    private double _moveStopTime;

    public override string GetGroupName() => "Sun";

    /// <summary>Suns expire only where a subclass subscribes DieDown to the timer.</summary>
    public override void OnReady() { }

    /// <summary>
    /// Starts the drop: LAND and GRAVITY toss it with velocity under gravity, MOVING drifts it
    /// straight down until it has fallen height or moveStopTime seconds have passed.
    /// </summary>
    public void InitAttributed(EconomyAccountId owner, SunDropOwnershipPolicy policy, long value, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod,
        double height, Vector2 velocity, double gravity, double moveStopTime, ValriLioSunSource source)
    {
        accountId = owner;
        ownershipPolicy = policy;
        sunNum = value;
        attribution = source;
        _movingMethod = movingMethod;
        _moveStopTime = moveStopTime;
        autoCollect = GameSaveManager.Instance.GetFeatureValue("SunCollect") != 0;
        if (movingMethod == TowerDefenseEnum.SUN_MOVING_METHOD.MOVING)
        {
            // Sky sun without a given drop lands on a random line of the field.
            var manager = TowerDefenseManager.Instance;
            if (height <= 0)
                height = GD.RandRange(manager.GetMapGroundUp() + manager.gridSize.Y, manager.GetMapGroundDown() - manager.gridSize.Y * 0.5) - GlobalPosition.Y;
            Init(height, new Vector2(0, 60), 0);
        }
        else Init(height, velocity, gravity);
    }

    protected override void Move(double delta)
    {
        if (_movingMethod == TowerDefenseEnum.SUN_MOVING_METHOD.MOVING && _moveStopTime >= 0)
        {
            _moveStopTime -= delta;
            if (_moveStopTime <= 0)
            {
                OnLanded();
                return;
            }
        }
        base.Move(delta);
    }

    public override bool ShouldAutoCollect() => autoCollect || base.ShouldAutoCollect();

    /// <summary>The sun added to the account; negative for zombie-side suns.</summary>
    public virtual long GetCollectValue() => sunNum;

    /// <summary>Whether the drop may expire now; false keeps it on the field.</summary>
    public virtual bool OnDieDown() => true;

    public override void DieDown()
    {
        if (OnDieDown()) base.DieDown();
    }

    protected override void Credit()
    {
        var context = new DropItemCollectionContext(accountId, GetCollectValue(), attribution, ValriLioExtensions.SessionId,
            ownershipPolicy == SunDropOwnershipPolicy.LegacySharedReplica);
        if (handler != null) handler.OnCollect(context);
        else TowerDefenseManager.Instance.ApplyCollectedSun(context);
    }

    /// <summary>Subclass state that a network copy of the drop needs.</summary>
    public virtual Godot.Collections.Dictionary ExportDropState() => new();

    public virtual void ImportDropState(Godot.Collections.Dictionary data) { }
}
