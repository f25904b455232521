using System;
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The battle's sun: one balance per economy account, and the sun that falls from the sky.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureSun : TowerDefenseBattleFeature
{
    public sealed class SunConfig
    {
        public bool open = true;
        public long begin = 50;
        public double interval = 10;
    }

    public SunConfig config;
    /// <summary>Sun in each sky drop and its kind ("Normal", "Brain", "Jala", ...).</summary>
    public long spawnNum = 25;
    public string type = "Normal";
    public bool isRunning;

    public event Action<long> OnSunCollect;
    public event Action<long, string> OnSkySunDropped;

    private readonly Dictionary<EconomyAccountId, long> _balances = new();
    // A two-player battle's sun drops by their syncId.
    private readonly Dictionary<int, TowerDefenseSunBase> _drops = new();
    private double _skyTimer;
    private long _nextTransactionId;
    private int _nextDropId;

    public EconomyAccountId LocalAccountId => EconomyAccountId.Local;

    /// <summary>The local account's balance.</summary>
    public long sunNum => _balances.TryGetValue(LocalAccountId, out long balance) ? balance : 0;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        config = new SunConfig
        {
            open = data.GetValueOrDefault("Open", true).AsBool(),
            begin = data.GetValueOrDefault("Begin", 300L).AsInt64(),
            interval = data.GetValueOrDefault("Interval", 10.0).AsDouble(),
        };
        spawnNum = data.GetValueOrDefault("SpawnNum", 25).AsInt64();
        type = data.GetValueOrDefault("Type", "Normal").AsString();
        _balances.Clear();
        RegisterAccount(LocalAccountId, config.begin);
    }

    public override System.Threading.Tasks.Task GameInit()
    {
        isRunning = true;
        _skyTimer = config.interval;
        return base.GameInit();
    }

    public override void Destroy()
    {
        isRunning = false;
        base.Destroy();
    }

    /// <summary>
    /// Drops a sky sun every interval seconds on maps that let sun fall; only the gameplay
    /// authority drops it.
    /// </summary>
    public override void Process(double delta)
    {
        var map = TowerDefenseManager.GetMapFeature();
        if (!isRunning || !config.open || !TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(map?.config) || !map.config.useSunFall) return;
        _skyTimer -= delta;
        if (_skyTimer > 0) return;
        _skyTimer = config.interval;
        var manager = TowerDefenseManager.Instance;
        var pos = new Vector2((float)GD.RandRange(manager.GetMapGroundLeft(), manager.GetMapGroundRight()), manager.GetMapGridBeginPos().Y - 60);
        var sun = TowerDefenseManager.CreateSunLikeSkyDrop(LocalAccountId, pos, spawnNum, type, TowerDefenseEnum.SUN_MOVING_METHOD.MOVING, false);
        // In a two-player battle sky sun is shared: whoever collects it earns half of it.
        if (sun != null && Global.IsMultiplayerMode) sun.ownershipPolicy = SunDropOwnershipPolicy.LegacySharedReplica;
        OnSkySunDropped?.Invoke(spawnNum, type);
    }

    /// <summary>Sent to the client whose battle is ready: the balance of that client's own account.</summary>
    public override Godot.Collections.Dictionary SyncSerialize() =>
        new() { ["sun"] = TryGetSun(MultiPlayerManager.Instance?.SenderSunAccount() ?? default, out long balance) ? balance : sunNum };

    public override void SyncDeserialize(Godot.Collections.Dictionary state) => _balances[LocalAccountId] = state.GetValueOrDefault("sun", sunNum).AsInt64();

    // A restored battle keeps its saved balance and sky timer (LoadFeature).
    public override System.Threading.Tasks.Task GameInitFromProgress()
    {
        isRunning = true;
        return base.GameInitFromProgress();
    }

    public override Godot.Collections.Dictionary SaveFeature() => new() { ["sun"] = sunNum, ["skyTimer"] = _skyTimer };

    public override void LoadFeature(Godot.Collections.Dictionary data, TowerDefenseLevelSaveConfigCSharp owner)
    {
        SyncDeserialize(data);
        _skyTimer = data.GetValueOrDefault("skyTimer", config.interval).AsDouble();
    }

    /// <summary>Opens the account with balance; true when the account is registered (also when it already was).</summary>
    public bool RegisterAccount(EconomyAccountId accountId, long balance)
    {
        if (!accountId.IsValid) return false;
        _balances.TryAdd(accountId, Math.Max(0, balance));
        return true;
    }

    /// <summary>Gives a new sun drop the next id (host), or the id the host gave it (client).</summary>
    public void RegisterDrop(TowerDefenseSunBase sun, int syncId = 0)
    {
        sun.syncId = syncId > 0 ? syncId : ++_nextDropId;
        _drops[sun.syncId] = sun;
    }

    /// <summary>The drop with syncId, while it is still that drop (pooled drops are reused).</summary>
    public TowerDefenseSunBase GetDrop(int syncId) =>
        _drops.TryGetValue(syncId, out var sun) && IsInstanceValid(sun) && sun.syncId == syncId ? sun : null;

    public bool TryGetSun(EconomyAccountId accountId, out long balance) => _balances.TryGetValue(accountId, out balance);

    /// <summary>
    /// Adds delta to a registered account; the balance never drops below zero.
    /// </summary>
    private bool Change(EconomyAccountId accountId, long delta, string reason = "")
    {
        if (!_balances.TryGetValue(accountId, out long balance)) return false;
        _balances[accountId] = Math.Max(0, balance + delta);
        ValriLioExtensions.Notify(ValriLioEconomyPoints.BalanceChanged, new(accountId.ToString(), balance, _balances[accountId], reason));
        MultiPlayerManager.Instance?.SendSunBalance(accountId, _balances[accountId]);
        return true;
    }

    public void AddSun(long num) => Change(LocalAccountId, num);

    public void UseSun(long num) => Change(LocalAccountId, -num);

    public void SetSun(long num) => SetSun(LocalAccountId, num, SunTransactionReason.Debug);

    public bool SetSun(EconomyAccountId accountId, long value, SunTransactionReason reason)
    {
        if (!_balances.TryGetValue(accountId, out long before)) return false;
        _balances[accountId] = Math.Max(0, value);
        ValriLioExtensions.Notify(ValriLioEconomyPoints.BalanceChanged, new(accountId.ToString(), before, _balances[accountId], reason.ToString()));
        MultiPlayerManager.Instance?.SendSunBalance(accountId, _balances[accountId]);
        return true;
    }

    public bool CreditSun(EconomyAccountId accountId, long amount, SunTransactionReason reason) => amount >= 0 && Change(accountId, amount, reason.ToString());

    public bool ApplyCollectedSunValue(EconomyAccountId accountId, long value) => ApplyCollectedSunValue(accountId, value, default);

    public bool ApplyCollectedSunValue(EconomyAccountId accountId, long value, ValriLioSunSource attribution)
    {
        long requested = value;
        value = ValriLioExtensions.Modify(ValriLioEconomyPoints.CollectionValue, new(accountId.ToString(), value, "Collect")).Value;
        if (!TryGetSun(accountId, out long before) || !Change(accountId, value, "Collect")) return false;
        OnSunCollect?.Invoke(value);
        ValriLioExtensions.Notify(ValriLioEconomyPoints.Collected, new(accountId.ToString(), requested, _balances[accountId] - before, _balances[accountId]) { Attribution = attribution });
        return true;
    }

    public ValriLioCommandResult<ValriLioSunRewardReceipt> CreditRewardSun(EconomyAccountId accountId, long amount)
    {
        if (amount < 0 || !TryGetSun(accountId, out long before))
            return new ValriLioCommandResult<ValriLioSunRewardReceipt>(ValriLioCommandStatus.Rejected, null, "Unknown account or negative reward.");
        Change(accountId, ValriLioExtensions.Modify(ValriLioEconomyPoints.RewardValue, new(accountId.ToString(), amount, "Reward")).Value, "Reward");
        TryGetSun(accountId, out long balance);
        return new ValriLioCommandResult<ValriLioSunRewardReceipt>(ValriLioCommandStatus.Completed,
            new ValriLioSunRewardReceipt(accountId.ToString(), amount, balance - before, balance, ValriLioExtensions.SessionId), "");
    }

    public bool TrySpendSun(EconomyAccountId accountId, long amount, SunTransactionReason reason) => TryBeginSunSpend(accountId, amount, out _, reason);

    /// <summary>
    /// Takes amount from the balance when it is affordable and hands back the receipt.
    /// </summary>
    public bool TryBeginSunSpend(EconomyAccountId accountId, long amount, out SunSpendReceipt receipt, SunTransactionReason reason)
    {
        receipt = null;
        if (amount < 0 || !TryGetSun(accountId, out long balance) || balance < amount) return false;
        Change(accountId, -amount, reason.ToString());
        receipt = new SunSpendReceipt(accountId, amount, ++_nextTransactionId);
        ValriLioExtensions.Notify(ValriLioEconomyPoints.SpendChanged, new(accountId.ToString(), amount, -amount, receipt.TransactionId, "begin"));
        return true;
    }
}
