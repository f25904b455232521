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
    /// <summary>The drop's id on both sides of a two-player battle; -1 when it has none.</summary>
    public int syncId = -1;

    private TowerDefenseEnum.SUN_MOVING_METHOD _movingMethod;
    private double _moveStopTime;
    // The launch as InitAttributed resolved it, for the client's copy.
    private Vector2 _launchPosition, _launchVelocity;
    private double _launchHeight, _launchGravity;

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
        syncId = -1;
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
            (velocity, gravity) = (new Vector2(0, 60), 0);
        }
        (_launchPosition, _launchHeight, _launchVelocity, _launchGravity) = (GlobalPosition, height, velocity, gravity);
        Init(height, velocity, gravity);
    }

    /// <summary>The host sends the drop, as it was launched and with its state, to the client.</summary>
    public void SendToPeers() => MultiPlayerManager.Instance.SendSunDrop(syncId, poolKey, accountId, ownershipPolicy, sunNum, _movingMethod,
        _launchPosition, _launchHeight, _launchVelocity, _launchGravity, _moveStopTime, ExportDropState());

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

    /// <summary>The host's drop that expires leaves the client too.</summary>
    public override void DieDown()
    {
        if (!OnDieDown()) return;
        base.DieDown();
        if (syncId > 0) MultiPlayerManager.Instance?.SendSunGone(syncId, false);
    }

    /// <summary>
    /// In a two-player battle the host collects every drop: a client asks it to, and shows the
    /// collection when the host marks the drop collected. The host marks each collection there.
    /// </summary>
    public override void Collection()
    {
        if (isCollect || die) return;
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            if (syncId > 0) MultiPlayerManager.Instance.SendSunCollect(syncId);
            return;
        }
        base.Collection();
        if (syncId > 0) MultiPlayerManager.Instance?.SendSunGone(syncId, true);
    }

    /// <summary>
    /// On the host, a client collects the drop: a shared drop credits that client's account; an
    /// owned one is collected by its owner only.
    /// </summary>
    public void CollectFor(EconomyAccountId collector)
    {
        if (ownershipPolicy == SunDropOwnershipPolicy.LegacySharedReplica) accountId = collector;
        else if (accountId != collector) return;
        Collection();
    }

    /// <summary>On the client, the host's drop was collected or expired: its copy shows it.</summary>
    public void MarkGone(bool collected)
    {
        if (collected) base.Collection();
        else base.DieDown();
    }

    protected override void Credit()
    {
        // The host credits the account; the balance reaches the client from there.
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        var context = new DropItemCollectionContext(accountId, GetCollectValue(), attribution, ValriLioExtensions.SessionId,
            ownershipPolicy == SunDropOwnershipPolicy.LegacySharedReplica);
        if (handler != null) handler.OnCollect(context);
        else TowerDefenseManager.Instance.ApplyCollectedSun(context);
    }

    /// <summary>Subclass state that a network copy of the drop needs.</summary>
    public virtual Godot.Collections.Dictionary ExportDropState() => new();

    public virtual void ImportDropState(Godot.Collections.Dictionary data) { }
}
