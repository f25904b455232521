using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Dispatch of the v3 extension points (notifications, modifiers) and of mod commands, for the
/// current battle session. Handlers run on the host thread, in mod load order.
/// </summary>
public static class ValriLioExtensions
{
    private sealed record Handler(string Owner, int Order, Delegate Callback);

    private static readonly Dictionary<string, List<Handler>> Handlers = new(StringComparer.Ordinal);
    private static readonly Dictionary<(string Point, string Owner), ValriLioExtensionDiagnostic> Diagnostics = new();
    private static readonly AsyncLocal<Guid> Operation = new();
    private static readonly AsyncLocal<(string Owner, bool Modifier)> Callback = new();
    private static int _hostThread;

    public static Guid SessionId { get; private set; }
    /// <summary>Set by multiplayer so event contexts carry the network session id.</summary>
    public static Func<string>? NetworkSessionProvider { get; set; }
    public static event Action<string>? OwnerEnding;

    internal static void BindHostThread() => _hostThread = Environment.CurrentManagedThreadId;

    internal static void EnsureHostThread()
    {
        if (_hostThread != 0 && _hostThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Mod 扩展只能在主线程调用。");
    }

    internal static void ResetDiagnostics() => Diagnostics.Clear();

    /// <summary>A battle gets a fresh id, so handles and sources of an earlier battle stop resolving.</summary>
    public static void BeginBattle() => SessionId = Guid.NewGuid();

    public static void EndBattle() => SessionId = Guid.Empty;

    internal static void NotifyOwnerEnding(string owner)
    {
        foreach (var list in Handlers.Values) list.RemoveAll(handler => string.Equals(handler.Owner, owner, StringComparison.OrdinalIgnoreCase));
        OwnerEnding?.Invoke(owner);
    }

    /// <summary>Registers a handler on an installed point; the payload type must match the catalog's contract.</summary>
    internal static void Register(string owner, int order, string pointId, Type payloadType, Delegate callback)
    {
        EnsureHostThread();
        var point = ValriLioExtensionCatalog.Installed.FirstOrDefault(item => item.Id == pointId);
        if (point is null || point.PayloadType != payloadType) throw new ArgumentException("Unknown extension point: " + pointId);
        if (ValriLioRuntimeSession.Current?.Frozen == true) throw new InvalidOperationException("Mod 扩展结构已冻结。");
        if (!Handlers.TryGetValue(pointId, out var list)) Handlers[pointId] = list = [];
        list.Add(new Handler(owner, order, callback ?? throw new ArgumentNullException(nameof(callback))));
        // Stable sort: load order first, registration order among one owner's handlers.
        Handlers[pointId] = list.OrderBy(handler => handler.Order).ToList();
    }

    public static bool HasHandlers(string pointId) => Handlers.TryGetValue(pointId, out var list) && list.Count > 0;

    public static ValriLioEventContext CreateEventContext(ValriLioEventOrigin origin, ValriLioAuthority authority, string reason)
        => new(SessionId, Operation.Value, Callback.Value.Owner ?? "", origin, authority, reason ?? "")
        {
            NetworkSessionId = NetworkSessionProvider?.Invoke() ?? ""
        };

    /// <summary>Keeps one operation id for every event raised inside the scope; Guid.Empty starts a new one.</summary>
    public static IDisposable EnterOperation(Guid operationId = default)
    {
        var previous = Operation.Value;
        Operation.Value = operationId == Guid.Empty ? Guid.NewGuid() : operationId;
        return new Scope(() => Operation.Value = previous);
    }

    /// <summary>Marks code as running inside a mod callback; commands are refused inside modifiers.</summary>
    internal static IDisposable EnterCallback(string owner, bool modifier, ValriLioEventContext context)
    {
        var previous = Callback.Value;
        var previousOperation = Operation.Value;
        Callback.Value = (owner, modifier);
        if (context is not null && context.OperationId != Guid.Empty) Operation.Value = context.OperationId;
        return new Scope(() => { Callback.Value = previous; Operation.Value = previousOperation; });
    }

    /// <summary>Host points run only where the battle is simulated: single-player or the host.</summary>
    private static bool Authorized(ValriLioExtensionDescriptor point) => point.Authority != ValriLioAuthority.Host || ValriLioCombat.Host;

    /// <summary>
    /// A handler that throws faults its owner, whose handlers are then removed; the other handlers
    /// still receive the event.
    /// </summary>
    public static void Notify<T>(ValriLioEventPoint<T> point, T payload, ValriLioEventContext? context = null)
    {
        if (!Handlers.TryGetValue(point.Id, out var list) || list.Count == 0 || !Authorized(point.Descriptor)) return;
        context ??= CreateEventContext(ValriLioEventOrigin.Gameplay, point.Descriptor.Authority, point.Id);
        foreach (var handler in list.ToArray())
            Invoke(point.Id, handler, context, false, () => ((Action<T, ValriLioEventContext>)handler.Callback)(payload, context));
    }

    /// <summary>
    /// Each handler sees the value left by the one before it. A candidate that fails the point's
    /// checks is dropped and counted as rejected; a throwing handler faults its owner and the
    /// dispatch ends with a ValriLioHookCallbackException.
    /// </summary>
    public static T Modify<T>(ValriLioModifierPoint<T> point, T value, ValriLioEventContext? context = null)
    {
        if (!Handlers.TryGetValue(point.Id, out var list) || list.Count == 0 || !Authorized(point.Descriptor)) return value;
        context ??= CreateEventContext(ValriLioEventOrigin.Gameplay, point.Descriptor.Authority, point.Id);
        T original = value, current = value;
        foreach (var handler in list.ToArray())
        {
            T candidate = default!;
            var error = Invoke(point.Id, handler, context, true, () => candidate = ((Func<T, ValriLioEventContext, T>)handler.Callback)(current, context));
            if (error is not null) throw new ValriLioHookCallbackException(handler.Owner, point.Id, error);
            if (point.NormalizeCandidate is not null) candidate = point.NormalizeCandidate(current, candidate);
            if (point.Validate(original, candidate) && (point.ValidateTransition is null || point.ValidateTransition(current, candidate)))
                current = candidate;
            else
                Count(point.Id, handler.Owner, rejected: true, diagnostic: "修改值未通过扩展点校验。");
        }
        return current;
    }

    private static Exception? Invoke(string pointId, Handler handler, ValriLioEventContext context, bool modifier, Action call)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using (EnterCallback(handler.Owner, modifier, context)) call();
            Count(pointId, handler.Owner, milliseconds: watch.Elapsed.TotalMilliseconds);
            return null;
        }
        catch (Exception error)
        {
            Count(pointId, handler.Owner, fault: true, diagnostic: error.GetBaseException().Message);
            var session = ValriLioRuntimeSession.Current;
            if (session is not null) session.ReportExtensionFault(handler.Owner, error);
            else NotifyOwnerEnding(handler.Owner);
            return error;
        }
    }

    private static void Count(string pointId, string owner, bool fault = false, bool rejected = false, double? milliseconds = null, string diagnostic = null)
    {
        var item = Diagnostics.GetValueOrDefault((pointId, owner)) ?? new(pointId, owner, 0, 0, 0, 0, 0, "");
        Diagnostics[(pointId, owner)] = item with
        {
            InvocationCount = item.InvocationCount + (rejected ? 0 : 1),
            FaultCount = item.FaultCount + (fault ? 1 : 0),
            RejectedCount = item.RejectedCount + (rejected ? 1 : 0),
            SampleCount = item.SampleCount + (milliseconds.HasValue ? 1 : 0),
            SampledMilliseconds = item.SampledMilliseconds + (milliseconds ?? 0),
            LastDiagnostic = diagnostic ?? item.LastDiagnostic,
        };
    }

    /// <summary>
    /// Runs a mod command on the host thread. The guard decides whether the command may run now
    /// (Rejected otherwise); an exception from the body reports Failed with its message.
    /// </summary>
    public static Task<ValriLioCommandResult<T>> ExecuteCommand<T>(this string owner, string command, Func<T> body, Func<bool> guard, string target = "")
    {
        ValriLioCommandResult<T> result;
        if (_hostThread != 0 && _hostThread != Environment.CurrentManagedThreadId)
            result = new(ValriLioCommandStatus.Rejected, diagnostic: "Mod 命令只能在主线程调用。");
        else if (Callback.Value.Modifier)
            result = new(ValriLioCommandStatus.Rejected, diagnostic: "修改器回调中不能执行命令。");
        else if (ValriLioRuntimeSession.Current?.IsOwnerActive(owner) != true)
            result = new(ValriLioCommandStatus.Cancelled, diagnostic: "Mod 运行会话已结束。");
        else
        {
            try
            {
                result = guard()
                    ? new(ValriLioCommandStatus.Completed, body())
                    : new(ValriLioCommandStatus.Rejected, diagnostic: $"当前状态不允许执行 {command} {target}".TrimEnd());
            }
            catch (Exception error)
            {
                result = new(ValriLioCommandStatus.Failed, diagnostic: error.GetBaseException().Message);
            }
        }
        Count(command, owner, fault: result.Status == ValriLioCommandStatus.Failed, rejected: result.Status == ValriLioCommandStatus.Rejected, diagnostic: result.Diagnostic);
        return Task.FromResult(result);
    }

    private sealed class Scope(Action exit) : IDisposable
    {
        private Action? _exit = exit;
        public void Dispose() { _exit?.Invoke(); _exit = null; }
    }
}
