/*
 * Defines the payloads and three extension points for card events, a per-owner service through
 * which mods list, inspect, use and cancel cards, and a static registry that gives in-game packet
 * cards numbered handles for the current session. The registry attaches an Identity to each card
 * through a ConditionalWeakTable and keeps id-to-card lookups as weak references, so it does not
 * keep cards alive. Every registry entry point first calls CheckSession, which drops all mappings
 * when the extension session id changes. The service's commands resolve handles through the
 * registry, and the registry's Notify raises StateChanged with a handle it mints on demand.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Payload of StateChanged; Notify fills ContentId from the card config's saveKey (empty when there
/// is no config) and Remaining from coldDownTimer.
/// </summary>
public sealed record ValriLioCardEvent(
    ValriLioCardHandle Card,
    string          ContentId,
    string          Phase,
    double          Remaining
);

public sealed record ValriLioCardCooldown(
    ValriLioCardHandle Card,
    string          ContentId,
    double          Seconds,
    bool            Initial
);

public sealed record ValriLioCardCost(
    ValriLioCardHandle Card,
    string          ContentId,
    long            Cost
);

public static class ValriLioCardPoints
{
    /// <summary>
    /// Reading one static field runs this class's static field initializers, so all three points
    /// are created in the catalog as soon as the module loads.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        _ = StateChanged;
    }

    public static readonly ValriLioEventPoint<ValriLioCardEvent> StateChanged =
        ValriLioExtensionCatalog.Notification<ValriLioCardEvent>(
            "card.state.changed.v1",
            ValriLioAuthority.Owner);

    /// <summary>
    /// A modified cooldown is accepted only if Card, ContentId and Initial are unchanged and
    /// Seconds is finite and not negative; for example 2.5 passes, while NaN, infinity or -1 fail.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioCardCooldown> Cooldown =
        ValriLioExtensionCatalog.Modifier<ValriLioCardCooldown>(
            "card.cooldown.duration.v1",
            ValriLioAuthority.Owner,
            (original, value) => value is not null && value.Card == original.Card &&
                                 value.ContentId == original.ContentId &&
                                 value.Initial == original.Initial &&
                                 double.IsFinite(value.Seconds) && value.Seconds >= 0);

    /// <summary>
    /// Handlers may change Cost to any value except long.MinValue, but Card and ContentId must stay
    /// as they were.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioCardCost> Cost =
        ValriLioExtensionCatalog.Modifier<ValriLioCardCost>(
            "card.cost.quote.v1",
            ValriLioAuthority.Owner,
            (original, value) => value is not null && value.Card == original.Card &&
                                 value.ContentId == original.ContentId &&
                                 value.Cost != long.MinValue);
}

/// <summary>
/// Each instance is bound to one owner string, which it passes to ExecuteCommand as the caller of
/// every command.
/// </summary>
public sealed class ValriLioCardService
{
    private readonly string _owner;

    internal ValriLioCardService(string owner)
    {
        _owner = owner;
    }

    public IReadOnlyList<ValriLioCardState> GetCards()
    {
        return ValriLioCards.GetCards();
    }

    /// <summary>
    /// If the handle no longer resolves, state is set to null (the null! only silences the nullable
    /// check) and the method returns false.
    /// </summary>
    public bool TryGetCard(ValriLioCardHandle handle, out ValriLioCardState state)
    {
        state = ValriLioCards.TryResolve(handle, out var card) ? card.GetModCardState() : null!;
        return state is not null;
    }

    /// <summary>
    /// The first delegate does the work and the second is the availability check (resolvable and
    /// CanUseFromMod). The handle id is passed as the final string argument; column and row become
    /// the grid cell Vector2I(column, row).
    /// </summary>
    public Task<ValriLioCommandResult<ValriLioCardUseResult>> Use(ValriLioCardHandle handle, int column, int row)
    {
        return ValriLioExtensions.ExecuteCommand<ValriLioCardUseResult>(
            _owner,
            "card.use",
            () =>
            {
                // The handle is resolved again inside the action because the card can become stale
                // between the check and the execution.
                if (!ValriLioCards.TryResolve(handle, out var card)) return ValriLioCardUseResult.Rejected;
                var picker = TowerDefenseManager.Instance.GetPacketPickControl();
                return GodotObject.IsInstanceValid(picker)
                    ? picker.TryUseModCard(card, new Vector2I(column, row))
                    : ValriLioCardUseResult.Rejected;
            },
            () => ValriLioCards.TryResolve(handle, out var card) && card.CanUseFromMod(),
            handle.Id.ToString());
    }

    /// <summary>
    /// Cancel succeeds only when the picker's current packetPick is this exact card object; for any
    /// other card it returns false and leaves the picker alone. Its check requires the card to be
    /// selected and to have no packet_pending_plant meta.
    /// </summary>
    public Task<ValriLioCommandResult<bool>> Cancel(ValriLioCardHandle handle)
    {
        return ValriLioExtensions.ExecuteCommand<bool>(
            _owner,
            "card.cancel",
            () =>
            {
                if (!ValriLioCards.TryResolve(handle, out var card)) return false;
                var picker = TowerDefenseManager.Instance.GetPacketPickControl();
                if (!GodotObject.IsInstanceValid(picker) || !ReferenceEquals(picker.packetPick, card)) return false;
                picker.PacketPickRelease();
                return true;
            },
            () => ValriLioCards.TryResolve(handle, out var card) && card.select && !card.HasMeta("packet_pending_plant"),
            handle.Id.ToString());
    }
}

internal static class ValriLioCards
{
    /// <summary>
    /// Maps ids to weak references so the registry never extends a card's lifetime; _ids maps each
    /// card to its Identity without holding the card.
    /// </summary>
    private static readonly Dictionary<long, WeakReference<TowerDefenseInGamePacketShow>> Cards =
        new();
    private static Guid             _session;
    /// <summary>
    /// Not reset when the session changes, so ids keep rising across sessions, and old handles also
    /// fail on their session id.
    /// </summary>
    private static long             _nextId;
    private static ConditionalWeakTable<TowerDefenseInGamePacketShow, Identity> _ids = new();

    private sealed class Identity
    {
        public long Id;
    }

    /// <summary>
    /// On a session change it empties Cards and replaces _ids, so every earlier handle fails
    /// TryResolve because its SessionId no longer matches.
    /// </summary>
    private static void CheckSession()
    {
        var current = ValriLioExtensions.SessionId;
        if (_session == current) return;
        _session = current;
        Cards.Clear();
        _ids = new();
    }

    /// <summary>
    /// A card keeps one id for as long as it lives in this session. The second check re-adds the
    /// weak reference when GetCards pruned the id while the Identity survived; for example, id 5 is
    /// pruned while the card is off-tree, and a later GetHandle restores 5.
    /// </summary>
    internal static ValriLioCardHandle GetHandle(TowerDefenseInGamePacketShow card)
    {
        CheckSession();
        if (!_ids.TryGetValue(card, out var identity))
        {
            identity = new() { Id = ++_nextId };
            _ids.Add(card, identity);
            Cards.Add(identity.Id, new(card));
        }

        if (!Cards.ContainsKey(identity.Id))
        {
            Cards.Add(identity.Id, new(card));
        }

        return new(_session, identity.Id);
    }

    /// <summary>
    /// Unlike the other entry points it does not call CheckSession; it removes the card from both
    /// maps after unmounting its presentation.
    /// </summary>
    internal static void Unbind(TowerDefenseInGamePacketShow card)
    {
        ValriLioPresentation.UnmountCard(card);
        if (_ids.TryGetValue(card, out var identity))
        {
            Cards.Remove(identity.Id);
        }

        _ids.Remove(card);
    }

    /// <summary>
    /// A handle resolves only for the current non-empty session, a live weak target, and a valid
    /// card in the tree that is not queued for deletion and not onlyDraw. A card with a sun account
    /// resolves only when that account is local.
    /// </summary>
    internal static bool TryResolve(ValriLioCardHandle handle, out TowerDefenseInGamePacketShow card)
    {
        CheckSession();
        card = null;
        if (_session == Guid.Empty || handle.SessionId != _session ||
            !Cards.TryGetValue(handle.Id, out var reference) ||
            !reference.TryGetTarget(out card) || !GodotObject.IsInstanceValid(card) ||
            card.IsQueuedForDeletion() || !card.IsInsideTree() || card.onlyDraw)
        {
            return false;
        }

        return !card.HasSunAccount || card.SunAccountId.IsLocal;
    }

    internal static IReadOnlyList<ValriLioCardState> GetCards()
    {
        CheckSession();
        var result = new List<ValriLioCardState>();
        // The keys are copied because ids that no longer resolve are removed from Cards inside the
        // loop.
        foreach (var id in new List<long>(Cards.Keys))
        {
            if (!TryResolve(new(_session, id), out var card))
            {
                Cards.Remove(id);
                continue;
            }

            result.Add(card.GetModCardState());
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// The method skips draw-only cards, cards owned by a non-local sun account, and sessions
    /// without runtime owners. The handle is minted before the handler check, so an eligible card
    /// gets an id even when nobody listens.
    /// </summary>
    internal static void Notify(
        TowerDefenseInGamePacketShow card,
        string phase,
        ValriLioEventOrigin origin = ValriLioEventOrigin.Gameplay)
    {
        CheckSession();
        if (card.onlyDraw || (card.HasSunAccount && !card.SunAccountId.IsLocal)) return;
        if (ValriLioRuntimeSession.Current?.HasRuntimeOwners != true) return;
        var handle = GetHandle(card);
        if (!ValriLioExtensions.HasHandlers(ValriLioCardPoints.StateChanged.Id)) return;
        ValriLioExtensions.Notify(
            ValriLioCardPoints.StateChanged,
            new(handle, card.config?.saveKey ?? "", phase, card.coldDownTimer),
            ValriLioExtensions.CreateEventContext(origin, ValriLioAuthority.Owner, phase));
    }
}
