/*
 * A value record naming the mod instance and session a projectile came from, using only ids and
 * keys.
 */
using System;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Safe retained projectile origin. It never holds game nodes or references.</summary>
public readonly record struct ValriLioProjectileSource
{
    public string ModId { get; }
    public Guid SessionId { get; }
    public string InstanceKey { get; }
    public Guid InstanceId { get; }
    /// <summary>
    /// A default-constructed value has Guid.Empty and counts as empty.
    /// </summary>
    public bool IsEmpty => InstanceId == Guid.Empty;
    /// <summary>
    /// True only for a non-empty source whose session id equals ValriLioExtensions.SessionId.
    /// </summary>
    public bool IsCurrentBattle =>
        !IsEmpty && SessionId == ValriLioExtensions.SessionId;

    internal ValriLioProjectileSource(string modId, Guid sessionId,
        string instanceKey, Guid instanceId)
    {
        ModId = modId;
        SessionId = sessionId;
        InstanceKey = instanceKey;
        InstanceId = instanceId;
    }
}
