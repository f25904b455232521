/*
 * Keeps every mod's hooks in one list and runs them for the game. Mods register through an
 * OwnerHooks bound to their name and load order, and Add checks the host thread, the frozen and
 * disposed flags and the point's allowed kinds before storing. Publish delivers notifications to
 * Subscribe hooks, and Run passes a request through Before, Replace and After hooks around the
 * game's own function. Any throwing callback goes through Fault, which drops all of that owner's
 * registrations and reports to the fault action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// The legacy hook points (ValriLioHookPoints): subscriptions to notifications and Before, After
/// and Replace hooks, run in mod load order. A throwing callback faults its owner, whose hooks are
/// then removed.
/// </summary>
public sealed class ValriLioHookDispatcher : IDisposable
{
    /// <summary>
    /// Id joins owner and a counter shared by all owners, e.g. "modA#1", "modB#2", "modA#3".
    /// </summary>
    private sealed record Registration(string Owner, int Order, string Id, string PointId, ValriLioHookKind Kind, Delegate Callback);

    /// <summary>A mod's view of the dispatcher: everything it registers is owned by that mod.</summary>
    public sealed class OwnerHooks
    {
        private readonly ValriLioHookDispatcher _dispatcher;
        private readonly string _owner;
        private readonly int _order;

        internal OwnerHooks(ValriLioHookDispatcher dispatcher, string owner, int order)
        {
            _dispatcher = dispatcher;
            _owner = owner;
            _order = order;
        }

        /// <summary>
        /// Subscribe must still be one of the point's allowed kinds, or Add throws.
        /// </summary>
        public string Subscribe<T>(ValriLioNotificationPoint<T> point, Action<T> handler)
            => _dispatcher.Add(_owner, _order, point.Id, point.AllowedKinds, ValriLioHookKind.Subscribe, handler);

        /// <summary>Before takes Action&lt;TRequest&gt;, Replace Func&lt;TRequest, TResult&gt;, After Func&lt;TRequest, TResult, TResult&gt;.</summary>
        public string Hook<TRequest, TResult>(ValriLioHookPoint<TRequest, TResult> point, ValriLioHookKind kind, Delegate handler)
            => handler is Action<TRequest> && kind == ValriLioHookKind.Before || handler is Func<TRequest, TResult> && kind == ValriLioHookKind.Replace
                || handler is Func<TRequest, TResult, TResult> && kind == ValriLioHookKind.After
                ? _dispatcher.Add(_owner, _order, point.Id, point.AllowedKinds, kind, handler)
                : throw new ArgumentException("Handler does not fit the hook kind.", nameof(handler));
    }

    private readonly List<Registration> _registrations = [];
    private readonly Action<string, Exception> _fault;
    private bool _frozen, _disposed;
    private int _next;

    internal ValriLioHookDispatcher(Action<string, Exception> fault) => _fault = fault;

    internal OwnerHooks ForOwner(string owner, int order) => new(this, owner, order);

    private string Add(string owner, int order, string pointId, IReadOnlyList<ValriLioHookKind> allowed, ValriLioHookKind kind, Delegate handler)
    {
        ValriLioExtensions.EnsureHostThread();
        if (_disposed) throw new ObjectDisposedException(nameof(ValriLioHookDispatcher));
        // Freeze only blocks new registrations; RemoveOwner and dispatch keep working on what is
        // stored.
        if (_frozen) throw new InvalidOperationException("Mod 扩展结构已冻结。");
        if (!allowed.Contains(kind)) throw new ArgumentException($"{pointId} 不支持 {kind}。");
        var registration = new Registration(owner, order, $"{owner}#{++_next}", pointId, kind, handler ?? throw new ArgumentNullException(nameof(handler)));
        _registrations.Add(registration);
        return registration.Id;
    }

    /// <summary>
    /// OrderBy is stable, so equal Order keeps registration order; ToArray copies so Fault can
    /// remove registrations while callers loop.
    /// </summary>
    private IEnumerable<Registration> For(string pointId, ValriLioHookKind kind)
        => _registrations.Where(item => item.PointId == pointId && item.Kind == kind).OrderBy(item => item.Order).ToArray();

    public bool HasHandlers(string pointId) => _registrations.Any(item => item.PointId == pointId);

    public List<ValriLioHookSnapshot> GetSnapshot()
        => _registrations.OrderBy(item => item.Order).Select(item => new ValriLioHookSnapshot(item.Owner, item.Id, item.PointId, item.Kind, true, item.Order)).ToList();

    internal void Freeze() => _frozen = true;

    internal void RemoveOwner(string owner) => _registrations.RemoveAll(item => string.Equals(item.Owner, owner, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// After disposal Add throws and dispatch finds no hooks, so Run falls back to the original
    /// function.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _registrations.Clear();
    }

    /// <summary>
    /// Registrations go before the fault action runs, so the owner's remaining hooks, including
    /// other kinds on the same point, are skipped from then on.
    /// </summary>
    private void Fault(Registration registration, Exception error)
    {
        RemoveOwner(registration.Owner);
        _fault(registration.Owner, error);
    }

    /// <summary>
    /// Each subscribed owner gets its own payload. Every owner runs even when one fails; the first
    /// failure is thrown afterwards.
    /// </summary>
    internal void PublishForOwners<T>(ValriLioNotificationPoint<T> point, Func<string, T> create)
    {
        ValriLioHookCallbackException? failure = null;
        // Groups keep the order owners first appear in, which is load order; create runs once per
        // owner, so all of one owner's subscriptions share one payload.
        foreach (var group in For(point.Id, ValriLioHookKind.Subscribe).GroupBy(item => item.Owner, StringComparer.OrdinalIgnoreCase))
        {
            Registration current = group.First();
            try
            {
                T payload = create(group.Key);
                foreach (var registration in group)
                {
                    // Set before the call so the catch faults the hook that threw; the owner's
                    // later hooks in this group are skipped.
                    current = registration;
                    ((Action<T>)registration.Callback)(payload);
                }
            }
            catch (Exception error)
            {
                Fault(current, error);
                // Only the first failure is kept; later ones are still faulted and reported but
                // not thrown.
                failure ??= new ValriLioHookCallbackException(current.Owner, point.Id, error);
            }
        }
        if (failure is not null) throw failure;
    }

    public void Publish<T>(ValriLioNotificationPoint<T> point, T payload) => PublishForOwners(point, _ => payload);

    /// <summary>
    /// Before hooks see the request first; the Replace hook of the mod loaded last computes the
    /// result instead of the game; After hooks may then change it. A failing hook is skipped.
    /// </summary>
    public TResult Run<TRequest, TResult>(ValriLioHookPoint<TRequest, TResult> point, TRequest request, Func<TRequest, TResult> original)
    {
        // A throwing Before hook removes its owner, but the remaining Before hooks still run on
        // the same request.
        foreach (var registration in For(point.Id, ValriLioHookKind.Before))
            Try(registration, () => ((Action<TRequest>)registration.Callback)(request));
        TResult result = default!;
        // LastOrDefault picks the highest load order: with Replace hooks at orders 1 and 3, only
        // order 3 runs; if it throws, original computes the result.
        var replace = For(point.Id, ValriLioHookKind.Replace).LastOrDefault();
        if (replace is null || !Try(replace, () => result = ((Func<TRequest, TResult>)replace.Callback)(request)))
            result = original(request);
        // Each After hook receives the previous result; if one throws, the assignment never
        // happens and result keeps its earlier value.
        foreach (var registration in For(point.Id, ValriLioHookKind.After))
            Try(registration, () => result = ((Func<TRequest, TResult, TResult>)registration.Callback)(request, result));
        return result;
    }

    /// <summary>
    /// Returns false after faulting the owner, which tells Run to fall back to original.
    /// </summary>
    private bool Try(Registration registration, Action call)
    {
        try
        {
            call();
            return true;
        }
        catch (Exception error)
        {
            Fault(registration, error);
            return false;
        }
    }
}
