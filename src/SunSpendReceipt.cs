/// <summary>
/// Proof that a sun spend was taken from an account's balance.
/// </summary>
public sealed record SunSpendReceipt(EconomyAccountId AccountId, long Amount, long TransactionId);
