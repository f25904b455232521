/// <summary>
/// Why a sun balance changed.
/// </summary>
public enum SunTransactionReason
{
    Reward,
    Cost,
    Debug,
}
