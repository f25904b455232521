/*
 * Checks that the session captured at construction is still current with its owner active, that a
 * battle is running and that the key is valid, then issues a source tagged with owner, battle id
 * and a fresh Guid.
 */
using System;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Creates infrastructure-owned projectile sources for one mod.</summary>
public sealed class ValriLioProjectileService
{
    private readonly string _owner;
    private readonly ValriLioRuntimeSession _runtimeSession;

    internal ValriLioProjectileService(string owner)
    {
        _owner = ValriLioSelectionState.Owner(owner);
        // Captured once so that CreateSource can refuse after the current session is replaced.
        _runtimeSession = ValriLioRuntimeSession.Current;
    }

    /// <summary>Creates a fixed source for a battle-owned weapon or launcher instance.</summary>
    public ValriLioProjectileSource CreateSource(string instanceKey)
    {
        // A null captured session also fails here, because the null-conditional yields null, not
        // true.
        if (!ReferenceEquals(_runtimeSession, ValriLioRuntimeSession.Current) ||
            _runtimeSession?.IsOwnerActive(_owner) != true)
            throw new ObjectDisposedException(nameof(ValriLioProjectileService));
        if (ValriLioExtensions.SessionId == Guid.Empty)
            throw new InvalidOperationException("Projectile sources require an active battle.");
        if (string.IsNullOrWhiteSpace(instanceKey) || instanceKey.Length > 256 || instanceKey.Contains('\0'))
            throw new ArgumentException("A weapon instance key of at most 256 characters is required.", nameof(instanceKey));
        // A new Guid on each call keeps two sources with the same key distinct.
        return new ValriLioProjectileSource(_owner, ValriLioExtensions.SessionId, instanceKey, Guid.NewGuid());
    }
}
