/*
 * Routes sun-currency work for the tower-defense manager to the current control's sun feature and
 * spawns sun drops from an object pool. Most balance methods look up the feature on each call and
 * report failure with false, -1, null or a rejected result when it is absent. A host-side drop
 * goes from CreateRegisteredSunDrop through CreateSunDrop to PublishSunDrop, which registers it
 * and sends it to peers after a deferral. A client makes its copy through CreateSunDropCopy, which
 * raises _creatingSunDropCopy so CanCreateSunDropHere lets creation through. The file also holds
 * tutorial lookup and weighted random zombie picking.
 */
using Godot;
using System;
using System.Linq;
using DALVEVAN.ModEditor.ModSystem;

public partial class TowerDefenseManager : Node2D
{
    /// <summary>
    /// Set privately; the static helpers below read it and treat null as no running game.
    /// </summary>
    public static TowerDefenseManager Instance { get; private set; }

    public static Node2D _GetCharacterNode() { return GetCharacterNode(); }

    public static bool _IsGameRunning() { if (Instance is null) return false; else return Instance.IsGameRunning(); }



    /// <summary>
    /// When there is no sun feature, the plain Local account id is returned.
    /// </summary>
    public EconomyAccountId GetLocalSunAccountId()
    {
        return GetSunFeature()?.LocalAccountId ?? EconomyAccountId.Local;
    }

    /// <summary>
    /// The sender's own peer id maps to the Local account; any other id must parse and then be
    /// registered, with the starting balance taken from the sun config.
    /// </summary>
    public bool TryResolveTrustedPeerSunAccount(string trustedSenderPeerId, out EconomyAccountId accountId)
    {
        accountId = default;
        if (string.IsNullOrWhiteSpace(trustedSenderPeerId))
        {
            return false;
        }

        var multiplayerManager = MultiPlayerManager.Instance;
        if (multiplayerManager is not null && string.Equals(trustedSenderPeerId, multiplayerManager.peerId, StringComparison.Ordinal))
        {
            accountId = EconomyAccountId.Local;
            return true;
        }

        // Short-circuits, so registration is attempted only for ids that parse.
        return EconomyAccountId.TryFromPeerId(trustedSenderPeerId, out accountId) && RegisterSunAccount(accountId);
    }

    public bool RegisterSunAccount(
        EconomyAccountId accountId,
        long? initialSun = default)
    {
        var feature = GetSunFeature();
        if (feature is null)
        {
            return false;
        }

        // An explicit initialSun wins, even zero; otherwise the config's begin value is used, or 0
        // with no config. For example, null initialSun and begin 50 gives a balance of 50.
        long balance = initialSun ?? (long)(feature.config?.begin ?? 0);
        return feature.RegisterAccount(accountId, balance);
    }

    public TowerDefenseSunBase CreateRegisteredSunDrop(
        DropItemConfig config,
        EconomyAccountId accountId,
        Vector2 pos,
        long value,
        TowerDefenseEnum.SUN_MOVING_METHOD movingMethod,
        double height = 0.0,
        Vector2 velocity = default,
        double gravity = 980,
        double moveStopTime = -1)
    {
        // Only currency drops for a valid account that already has a balance are built; anything
        // else yields null.
        if (config is null
            || config.Category != DropCategory.Currency
            || !CanCreateAccountOwnedSunDrop(accountId))
        {
            return null;
        }

        return CreateSunDrop(
            config.Id,
            accountId,
            SunDropOwnershipPolicy.AccountOwned,
            pos,
            value,
            movingMethod,
            height,
            velocity,
            gravity,
            moveStopTime);
    }

    private bool CanCreateAccountOwnedSunDrop(EconomyAccountId accountId)
    {
        // TryGetSun also fails when there is no sun feature, so drops are rejected then as well.
        if (accountId.IsValid && TryGetSun(accountId, out _))
        {
            return true;
        }

        GD.PushWarning($"Rejected Sun drop for invalid or unregistered account {accountId}.");
        return false;
    }

    private TowerDefenseSunBase CreateSunDrop(
        ObjectManagerConfig.OBJECT poolKey,
        EconomyAccountId accountId,
        SunDropOwnershipPolicy ownershipPolicy,
        Vector2 pos,
        long sunNum,
        TowerDefenseEnum.SUN_MOVING_METHOD movingMethod,
        double height,
        Vector2 velocity,
        double gravity,
        double moveStopTime,
        ValriLioSunSource attribution = default)
    {
        // A client without gameplay authority gets null here unless it is building a copy of a
        // host drop.
        if (!CanCreateSunDropHere()) return null;
        // A zero vector counts as unset and becomes a random horizontal speed in the default range
        // with an upward -280, so callers cannot request a truly still launch.
        if (velocity == default)
        {
            var range = ResourceSpawnComponentDefinition.DefaultRandomVelocityXRange;
            velocity = new Vector2((float)GD.RandRange(range.X, range.Y), -280);
        }

        // A pooled node of the wrong type is pushed back so it stays in the pool; a null or freed
        // node is dropped.
        var node = ObjectManager.PoolPop(poolKey, GetCharacterNode());
        if (node is not TowerDefenseSunBase sun)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                GD.PushWarning($"Pool entry {poolKey} is not a TowerDefenseSunBase; returning it to the pool.");
                ObjectManager.PoolPush(poolKey, node);
            }
            return null;
        }

        sun.GlobalPosition = pos;
        // Handler is null when the registry has no entry for this key.
        sun.handler = DropItemRegistry.GetById(poolKey)?.Handler;
        sun.poolKey = poolKey;
        sun.InitAttributed(
            accountId,
            ownershipPolicy,
            sunNum,
            movingMethod,
            height,
            velocity,
            gravity,
            moveStopTime,
            attribution);
        // Publishing comes after InitAttributed so what gets registered and later sent is the
        // fully set-up drop.
        PublishSunDrop(sun);
        return sun;
    }

    // Set while a client makes its copy of a host's sun drop.
    private bool _creatingSunDropCopy;

    // A two-player client's sun drops are the host's: it makes none of its own.
    private bool CanCreateSunDropHere() => HasGameplayAuthority || _creatingSunDropCopy;

    /// <summary>
    /// The host gives a new sun drop its id and sends it to the client once its maker has set it
    /// up (CreateSunLikeSkyDrop sets the camp after creating it).
    /// </summary>
    private void PublishSunDrop(TowerDefenseSunBase sun)
    {
        var feature = GetSunFeature();
        if (!MultiPlayerManager.IsHost || feature is null) return;
        feature.RegisterDrop(sun);
        // The id is captured because pooled nodes are reused. If this node is recycled into
        // another drop before the deferred call runs, its syncId differs and the stale send is
        // skipped. A collected or dead drop is not sent either. Deferring lets the maker finish
        // its own setup first.
        int syncId = sun.syncId;
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(sun) && sun.syncId == syncId && !sun.isCollect && !sun.die) sun.SendToPeers();
        }).CallDeferred();
    }

    /// <summary>The client's copy of the host's sun drop syncId, launched as the host launched it.</summary>
    public void CreateSunDropCopy(int syncId, ObjectManagerConfig.OBJECT poolKey, EconomyAccountId accountId, SunDropOwnershipPolicy policy,
        long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod, Vector2 pos, double height, Vector2 velocity, double gravity,
        double moveStopTime, Godot.Collections.Dictionary dropState)
    {
        var feature = GetSunFeature();
        if (feature is null) return;
        // Cleared in finally so a throw or early return cannot leave later client-side creation
        // permitted.
        _creatingSunDropCopy = true;
        try
        {
            // The NOONE key selects the normal sun path; other keys go through the pooled drop
            // path.
            var sun = poolKey == ObjectManagerConfig.OBJECT.NOONE
                ? CreateNormalSun(accountId, policy, pos, sunNum, movingMethod, height, velocity, gravity, moveStopTime)
                : CreateSunDrop(poolKey, accountId, policy, pos, sunNum, movingMethod, height, velocity, gravity, moveStopTime);
            if (sun is null) return;
            // State is imported before the drop is registered under the host's syncId, so later
            // host messages for that id find a drop already matching the host.
            sun.ImportDropState(dropState);
            feature.RegisterDrop(sun, syncId);
        }
        finally { _creatingSunDropCopy = false; }
    }

    /// <summary>
    /// Only these five sun types carry zombieCamp; any other drop is returned unchanged. The same
    /// instance is returned for chaining.
    /// </summary>
    private static TowerDefenseSunBase ApplyZombieCamp(TowerDefenseSunBase sun, bool zombieCamp)
    {
        switch (sun)
        {
            case TowerDefenseSunJalapeno jalapeno:
                jalapeno.zombieCamp = zombieCamp;
                break;
            case TowerDefenseSunMagic magic:
                magic.zombieCamp = zombieCamp;
                break;
            case TowerDefenseSunDoom doom:
                doom.zombieCamp = zombieCamp;
                break;
            case TowerDefenseSunIce ice:
                ice.zombieCamp = zombieCamp;
                break;
            case TowerDefenseSunQX qx:
                qx.zombieCamp = zombieCamp;
                break;
        }
        return sun;
    }

    public static TowerDefenseControlNew CurrentControl => Instance is null ? null : Instance.currentControl;

    public TowerDefenseBattleFeatureSun GetSunFeature()
    {
        // Null when there is no control or the named feature is not a sun feature.
        return currentControl?.GetFeature(FeatureName_Sun) as TowerDefenseBattleFeatureSun;
    }

    public bool TryGetSun(EconomyAccountId accountId, out long balance)
    {
        // Balance is 0 whenever the lookup fails.
        balance = 0;
        var feature = GetSunFeature();
        return feature is not null && feature.TryGetSun(accountId, out balance);
    }

    public long GetSun(EconomyAccountId accountId)
    {
        // -1 separates an unknown account from one holding zero sun.
        return TryGetSun(accountId, out var balance) ? balance : -1;
    }

    // Unknown or unregistered accounts are unaffordable.
    public bool CanAffordSun(EconomyAccountId accountId, long amount)
    {
        // A negative amount counts as affordable for any known account: balance 30 with amount 50
        // gives false, with amount -10 true.
        return TryGetSun(accountId, out var balance) && (amount < 0 || balance >= amount);
    }

    public bool CreditSun(EconomyAccountId accountId, long amount, SunTransactionReason reason = SunTransactionReason.Reward)
    {
        var feature = GetSunFeature();
        return feature is not null && feature.CreditSun(accountId, amount, reason);
    }

    internal bool ApplyCollectedSunValue(EconomyAccountId accountId, long value)
    {
        var feature = GetSunFeature();
        return feature is not null && feature.ApplyCollectedSunValue(accountId, value);
    }

    public ValriLioCommandResult<ValriLioSunRewardReceipt> CreditRewardSun(EconomyAccountId accountId, long amount)
    {
        var feature = GetSunFeature();
        return feature is null
            ? new ValriLioCommandResult<ValriLioSunRewardReceipt>(ValriLioCommandStatus.Rejected, diagnostic: "Sun ledger is unavailable.")
            : feature.CreditRewardSun(accountId, amount);
    }

    public bool ApplyCollectedSun(
        DropItemCollectionContext context)
    {
        return ApplyCollectedSun(context, context.Value);
    }

    public bool ApplyCollectedSun(
        DropItemCollectionContext context,
        long value)
    {
        // Contexts from another battle session are refused before the ledger is touched.
        if (context.BattleSessionId != ValriLioExtensions.SessionId)
        {
            return false;
        }

        var feature = GetSunFeature();
        // An empty attribution passes; a non-empty one must belong to the current battle.
        if (feature is null || (!context.Attribution.IsEmpty && !context.Attribution.IsCurrentBattle))
        {
            return false;
        }

        if (context.UsesLegacyLocalEconomy)
        {
            // A negative legacy value goes through AddSun instead of the feature and reports
            // success.
            if (value < 0)
            {
                AddSun(value);
                return true;
            }

            if (Global.IsMultiplayerMode && value > 0)
            {
                // In multiplayer, positive legacy values are halved and floored, with a minimum of
                // 1: 25 becomes 12, and 1 becomes 0 and is then raised to 1.
                value = (long)Math.Max(1, Math.Floor(value / 2d));
            }
        }

        return feature.ApplyCollectedSunValue(context.AccountId, value, context.Attribution);
    }

    public bool TrySpendSun(EconomyAccountId accountId, long amount, SunTransactionReason reason = SunTransactionReason.Cost)
    {
        var feature = GetSunFeature();
        return feature is not null && feature.TrySpendSun(accountId, amount, reason);
    }

    public bool TryBeginSunSpend(
        EconomyAccountId accountId,
        long amount,
        out SunSpendReceipt receipt,
        SunTransactionReason reason = SunTransactionReason.Cost)
    {
        // The receipt stays null when there is no feature.
        receipt = null;
        var feature = GetSunFeature();
        return feature is not null && feature.TryBeginSunSpend(accountId, amount, out receipt, reason);
    }

    public bool SetSun(EconomyAccountId accountId, long value, SunTransactionReason reason = SunTransactionReason.Debug)
    {
        var feature = GetSunFeature();
        return feature is not null && feature.SetSun(accountId, value, reason);
    }

    /// <summary>
    /// Loaded on first access and cached in its backing field; later reads reuse it.
    /// </summary>
    static PackedScene TOWER_DEFENSE_SUN => _towerDefenseSun ??= GD.Load<PackedScene>("uid://dk3bkihnh1i0l");

    static PackedScene TOWER_DEFENSE_BRAIN_SUN => _towerDefenseBrainSun ??= GD.Load<PackedScene>("uid://d161xee5m0kkw");


    public static TutorialConfig GetTutorial(string tutorialName)
    {
        // Null or empty names return null quietly; a missing entry or one of the wrong type warns
        // first.
        if (string.IsNullOrEmpty(tutorialName))
            return null;

        if (ResourceManager.Instance.TUTORIALS.TryGetValue(tutorialName, out var resource)
            && resource is TutorialConfig config)
            return config;

        GD.PushWarning($"[Tutorial] Tutorial '{tutorialName}' is unavailable.");
        return null;
    }

    public string PickRandomZomie(Godot.Collections.Array zombiePool)
    {
        var weightedPool = new Godot.Collections.Array<WeightPickItemBase>();
        // Each entry is read as a zombie name, and only entries whose character config is a zombie
        // config join the pool, weighted by their packet weight.
        foreach (string v in zombiePool)
        {
            var packetConfig = GetPacketConfig(v);
            var zombieInfo = packetConfig.characterConfig;
            
            var spawnConfig = new TowerDefenseLevelSpawnConfig();
            spawnConfig.zombie = v;
            if (zombieInfo is TowerDefenseZombieConfig)
            {
                var weight = packetConfig.GetWeight();
                var weightedItem = new WeightPickItemBase(spawnConfig, weight);
                weightedPool.Add(weightedItem);
            }
        }
        // Unwraps the picked spawn config back to its zombie name; an empty string means no entry
        // qualified.
        if (weightedPool.Count > 0) return (WeightPickMathine.Pick(weightedPool).item.AsGodotObject() as TowerDefenseLevelSpawnConfig).zombie;
        return "";
    }

}
