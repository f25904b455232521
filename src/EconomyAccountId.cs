/// <summary>
/// The account a sun balance or drop belongs to: the local player or a multiplayer peer.
/// The default value is no account.
/// </summary>
public readonly record struct EconomyAccountId(string Value)
{
    public static EconomyAccountId Local { get; } = new("local");

    public bool IsValid => !string.IsNullOrEmpty(Value);

    public bool IsLocal => this == Local;

    /// <summary>
    /// Godot peer ids are positive integers.
    /// </summary>
    public static bool TryFromPeerId(string peerId, out EconomyAccountId accountId)
    {
        accountId = default;
        if (!long.TryParse(peerId, out long id) || id <= 0) return false;
        accountId = new EconomyAccountId("peer:" + id);
        return true;
    }

    public override string ToString() => Value ?? "";
}
