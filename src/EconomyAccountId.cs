using System;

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

    /// <summary>The peer id of an account made by TryFromPeerId.</summary>
    public bool TryGetPeerId(out long peerId)
    {
        peerId = 0;
        return Value != null && Value.StartsWith("peer:", StringComparison.Ordinal) && long.TryParse(Value.AsSpan(5), out peerId) && peerId > 0;
    }

    public override string ToString() => Value ?? "";
}
