/*
 * Defines the sun-currency payload records and the catalog points through which balance,
 * collection, spend and reward values are published or adjusted. The reward receipt is read-only,
 * can be built only inside its assembly, and always reports "Reward" as its reason.
 * ValriLioEconomyPoints registers three notifications and two modifiers under versioned keys, all
 * with owner authority.
 */
using Godot;
using System;

namespace DALVEVAN.ModEditor.ModSystem;
public sealed record ValriLioSunChange(string Account, long Before, long Balance, string Reason);
public sealed record ValriLioSunCollection(string Account, long Requested, long AppliedDelta, long Balance)
{
    public ValriLioSunSource Attribution { get; init; }
}
public sealed record ValriLioSunSpend(string Account, long Amount, long AppliedDelta, long TransactionId, string Phase);
public sealed record ValriLioSunValue(string Account, long Value, string Reason);

public sealed class ValriLioSunRewardReceipt
{
    public string Account { get; }
    public long Requested { get; }
    public long AppliedDelta { get; }
    public long Balance { get; }
    public Guid BattleSessionId { get; }
    public string Reason => "Reward";

    internal ValriLioSunRewardReceipt(string account, long requested, long appliedDelta, long balance, Guid battleSessionId)
    {
        Account = account;
        Requested = requested;
        AppliedDelta = appliedDelta;
        Balance = balance;
        BattleSessionId = battleSessionId;
    }
}
public static class ValriLioEconomyPoints
{
    /// <summary>
    /// Runs when the module loads. Reading one static field forces the class's static initializers
    /// to run, which registers every point with the catalog at load time rather than on first
    /// access.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() { var _ = BalanceChanged; }
    public static readonly ValriLioEventPoint<ValriLioSunChange> BalanceChanged =
        ValriLioExtensionCatalog.Notification<ValriLioSunChange>("economy.balance.changed.v1", ValriLioAuthority.Owner);
    public static readonly ValriLioEventPoint<ValriLioSunCollection> Collected =
        ValriLioExtensionCatalog.Notification<ValriLioSunCollection>("economy.collected.v1", ValriLioAuthority.Owner);
    public static readonly ValriLioEventPoint<ValriLioSunSpend> SpendChanged =
        ValriLioExtensionCatalog.Notification<ValriLioSunSpend>("economy.spend.changed.v1", ValriLioAuthority.Owner);
    /// <summary>
    /// A modified value is accepted only if it is non-null and keeps the original account and
    /// reason. Its amount may be any long, including a negative one.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioSunValue> CollectionValue = ValriLioExtensionCatalog.Modifier<ValriLioSunValue>(
        "economy.collection.value.v1", ValriLioAuthority.Owner, static (original, value) => value is not null && value.Account == original.Account && value.Reason == original.Reason);
    /// <summary>
    /// Same checks as CollectionValue, plus the value must be nonnegative. For example, a modifier
    /// returning -10 for the same account and reason fails this check.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioSunValue> RewardValue = ValriLioExtensionCatalog.Modifier<ValriLioSunValue>(
        "economy.reward.value.v1", ValriLioAuthority.Owner, static (original, value) => value is not null && value.Account == original.Account && value.Reason == original.Reason && value.Value >= 0);
}
