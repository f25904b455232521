/*
 * Provides per-mod game services, deterministic random numbers and typed descriptors for hooks and
 * notifications. ValriLioGameServices forwards service accessors to its runtime context and builds
 * a read-only battle snapshot from the tower-defense manager's static state. ValriLioSeededRandom
 * keeps no changing state: every value comes from a SHA-256 hash of the owner, seed, stream,
 * sample index and attempt, so equal inputs always give equal numbers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioBattleSnapshot(Guid SessionId, string NetworkSessionId, bool Running, bool Paused, bool HostAuthority, double SimulationSeconds, Vector2I GridSize);

public sealed class ValriLioGameServices
{
    private readonly ValriLioRuntimeContext _context;

    internal ValriLioGameServices(ValriLioRuntimeContext context)
    {
        _context = context;
        Random = new ValriLioSeededRandom(context.ModId);
    }

    public ValriLioCharacterService Characters => _context.Characters;
    public ValriLioCombatService Combat => _context.Combat;
    public ValriLioCardService Cards => _context.Cards;
    public ValriLioEconomyService Economy => _context.Economy;
    /// <summary>
    /// Created through the context's GetOrCreateService, with a factory that receives this mod's
    /// id.
    /// </summary>
    public ValriLioProjectileService Projectiles => _context.GetOrCreateService(() => new ValriLioProjectileService(_context.ModId));
    public ValriLioSeededRandom Random { get; }

    public bool TryGetBattle(out ValriLioBattleSnapshot? snapshot)
    {
        snapshot = null;
        var control = TowerDefenseManager.CurrentControl;
        var manager = TowerDefenseManager.Instance;
        // Fails with a null snapshot when no session id is set or when either Godot object is no
        // longer valid.
        if (ValriLioExtensions.SessionId == Guid.Empty || !GodotObject.IsInstanceValid(control) || !GodotObject.IsInstanceValid(manager)) return false;
        // HostAuthority is true in single-player or when this peer is the host; a missing network
        // id becomes an empty string, and a missing tree counts as not paused.
        snapshot = new(ValriLioExtensions.SessionId, ValriLioExtensions.NetworkSessionProvider?.Invoke() ?? "", control.isGameRunning, control.GetTree()?.Paused ?? false, !Global.IsMultiplayerMode || MultiPlayerManager.IsHost, manager.runGameTime, manager.gridNum);
        return true;
    }
}

public sealed class ValriLioSeededRandom
{
    private readonly string _owner;
    internal ValriLioSeededRandom(string owner) => _owner = ValriLioSelectionState.Owner(owner);

    public double Unit(ulong seed, string stream, ulong sampleIndex)
        => (Sample(seed, stream, sampleIndex, 0) >> 11) * (1D / (1UL << 53));

    public int Integer(ulong seed, string stream, ulong sampleIndex, int minimum, int maximumExclusive)
    {
        if (minimum >= maximumExclusive) throw new ArgumentOutOfRangeException(nameof(maximumExclusive));
        // Unchecked ulong subtraction gives the right span for negative bounds too, e.g. -5 to -2
        // gives 3.
        ulong span = unchecked((ulong)maximumExclusive - (ulong)minimum);
        // Equals 2^64 mod span; rejecting samples below it makes every residue equally likely,
        // e.g. span 3 gives limit 1.
        ulong limit = (0UL - span) % span;
        for (uint attempt = 0; ; attempt++)
        {
            ulong value = Sample(seed, stream, sampleIndex, attempt);
            // The minimum is added back through long so it does not overflow.
            if (value >= limit) return unchecked((int)((long)(value % span) + minimum));
            if (attempt == uint.MaxValue) throw new InvalidOperationException("Random rejection budget exhausted.");
        }
    }

    private ulong Sample(ulong seed, string stream, ulong sampleIndex, uint attempt)
    {
        if (string.IsNullOrWhiteSpace(stream) || stream.Length > 256 || stream.Contains('\0')) throw new ArgumentException("A stable stream name of at most 256 characters is required.", nameof(stream));
        // NUL separators and fixed-width hex keep the fields unambiguous; NUL is rejected in
        // stream names.
        string input = $"mod-random-v1\0{_owner}\0{seed:x16}\0{stream}\0{sampleIndex:x16}\0{attempt:x8}";
        return BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}

public sealed class ValriLioHookPoint<TRequest, TResult>
{
    public string Id { get; }
    public Type RequestType => typeof(TRequest);
    public Type ResultType => typeof(TResult);
    public IReadOnlyList<ValriLioHookKind> AllowedKinds { get; } = Array.AsReadOnly([ValriLioHookKind.Before, ValriLioHookKind.After, ValriLioHookKind.Replace]);
    internal ValriLioHookPoint(string id) => Id = id;
}

public sealed class ValriLioNotificationPoint<TPayload>
{
    public string Id { get; }
    public Type PayloadType => typeof(TPayload);
    /// <summary>
    /// Notification points allow only Subscribe, whereas hook points allow Before, After and
    /// Replace.
    /// </summary>
    public IReadOnlyList<ValriLioHookKind> AllowedKinds { get; } = Array.AsReadOnly([ValriLioHookKind.Subscribe]);
    internal ValriLioNotificationPoint(string id) => Id = id;
}

public sealed class ValriLioBattleEvent
{
    public Godot.GodotObject? Battle { get; init; }
    public string Reason { get; init; } = "";
}
