/// <summary>
/// Who may collect a sun drop: any peer (each credits its own ledger) or only its owner account.
/// </summary>
public enum SunDropOwnershipPolicy
{
    LegacySharedReplica,
    AccountOwned,
}
