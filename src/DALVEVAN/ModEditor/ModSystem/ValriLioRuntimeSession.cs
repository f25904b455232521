/*
 * Tracks one run of loaded mods and serves it as the static `Current` session, which `Begin`
 * replaces after disposing the previous one. `Begin` also starts registry registration using the
 * load plan's order. While the session is not frozen, `CreateContext` gives each planned mod a
 * lifetime, an assembly load context, a scene scope and a hook view. `Freeze` then locks the
 * services, hooks, lifetimes and registry. A hook or cleanup failure goes through `Fault`, which
 * marks the owner as ending and records the message. `Dispose` removes owners in reverse load
 * order.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>游戏进程启动策略的一次运行；不同有效集合互不复用扩展身份。</summary>
public sealed class ValriLioRuntimeSession : IDisposable
{
    /// <summary>
    /// Maps each mod id to its index in the load plan, case-insensitively; a plan of [A, B] gives
    /// A→0 and B→1.
    /// </summary>
    private readonly Dictionary<string, int> _order;
    private readonly Dictionary<string, AssemblyLoadContext> _contexts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ValriLioLifetime> _lifetimes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ValriLioLifetime> _scenes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Owners already told they are ending; checking the `Add` result in both `RemoveOwner` and
    /// `Fault` means `NotifyOwnerEnding` runs at most once per owner.
    /// </summary>
    private readonly HashSet<string> _endingOwners = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds owner → base exception message; a later fault for the same owner overwrites the
    /// earlier message.
    /// </summary>
    private readonly Dictionary<string, string> _faults = new(StringComparer.OrdinalIgnoreCase);

    private ValriLioRuntimeSession(IReadOnlyList<ValriLioManager.ModEntry> order)
    {
        // `ToDictionary` throws if the plan repeats an id under case-insensitive comparison.
        _order = order.Select((entry, index) => (entry.Id, index)).ToDictionary(item => item.Id, item => item.index, StringComparer.OrdinalIgnoreCase);
        Hooks = new ValriLioHookDispatcher(Fault);
    }

    internal static ValriLioRuntimeSession Begin(IReadOnlyList<ValriLioManager.ModEntry> order)
    {
        // The previous session is disposed before `BeginRegistration`, so its owners leave the
        // registry first; `Current` is set only after the registry is configured.
        Current?.Dispose();
        ValriLioExtensions.BindHostThread();
        ValriLioExtensions.ResetDiagnostics();
        ValriLioRuntimeSession session = new(order);
        ValriLioRuntimeRegistry.BeginRegistration();
        ValriLioRuntimeRegistry.ConfigureOrder(session._order);
        Current = session;
        return session;
    }

    /// <summary>
    /// Returns null for an unknown owner, which a `using` statement accepts as a no-op.
    /// </summary>
    internal IDisposable? EnterOwnerReflection(string owner) =>
        _contexts.TryGetValue(owner, out AssemblyLoadContext? context) ? context?.EnterContextualReflection() : null;

    /// <summary>
    /// An owner counts as active only while it holds a lifetime, has no recorded fault and has not
    /// started ending.
    /// </summary>
    internal bool IsOwnerActive(string owner) => owner is not null && _lifetimes.ContainsKey(owner) && !_faults.ContainsKey(owner) && !_endingOwners.Contains(owner);

    internal void ReportExtensionFault(string owner, Exception error)
    {
        // Hooks are dropped before the fault is recorded, so the owner gets no further callbacks;
        // its lifetime and registry entries stay until `RemoveOwner`.
        Hooks.RemoveOwner(owner);
        Fault(owner, error);
    }

    internal ValriLioRuntimeContext CreateContext(ValriLioManifest manifest, string root, AssemblyLoadContext context)
    {
        // Contexts can be created only before `Freeze` and only for ids in the load plan.
        if (Frozen || !_order.TryGetValue(manifest.Id, out int order)) throw new InvalidOperationException($"Mod '{manifest.Id}' 不在当前可登记的加载计划中。");
        if (_lifetimes.ContainsKey(manifest.Id)) throw new InvalidOperationException("Mod 运行入口重复初始化。");
        ValriLioLifetime lifetime = new(manifest.Id);
        _lifetimes.Add(manifest.Id, lifetime);
        _contexts.Add(manifest.Id, context);
        _scenes.Add(manifest.Id, lifetime.CreateChildScope());
        // The owner's plan index becomes both its hook order and its `UpdateLoadOrder`.
        ValriLioRuntimeContext result = new(manifest, root, Hooks.ForOwner(manifest.Id, order), lifetime, HostCapabilities);
        result.AttachServiceSession(this);
        result.UpdateLoadOrder = order;
        return result;
    }

    internal static ValriLioRuntimeContext CreateStandaloneContext(ValriLioManifest manifest, string root)
    {
        // Outside a session, a hook fault only invalidates the environment and records nothing.
        ValriLioHookDispatcher hooks = new((owner, error) => { ValriLioEnvironmentService.Invalidate($"ModHookFault:{owner}"); });
        ValriLioLifetime lifetime = new(manifest.Id);
        // The dispatcher is tracked by the mod's own lifetime, and the hook order is fixed at 0.
        lifetime.Track(hooks);
        return new(manifest, root, hooks.ForOwner(manifest.Id, 0), lifetime, HostCapabilities);
    }

    public static ValriLioRuntimeSession? Current { get; private set; }
    public ValriLioHookDispatcher Hooks { get; }
    public bool HasFailures => _faults.Count != 0;
    public IReadOnlyDictionary<string, string> Faults => _faults;
    public bool Frozen { get; private set; }
    internal bool HasRuntimeOwners => _lifetimes.Count != 0;
    public static ValriLioCapabilities HostCapabilities => ValriLioCapabilities.Create(true, false, ValriLioExtensionCatalog.InstalledLegacy);
    /// <summary>
    /// Recomputed on every access from the supported host capabilities.
    /// </summary>
    public static IReadOnlySet<string> AvailableCapabilities => HostCapabilities.Items.Values.Where(item => item.Supported).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

    public void Freeze()
    {
        ValriLioNetworkService.FreezeAll();
        ValriLioDataService.FreezeAll();
        Hooks.Freeze();
        foreach (ValriLioLifetime lifetime in _lifetimes.Values) lifetime.Freeze();
        ValriLioRuntimeRegistry.FreezeStructure();
        // `Frozen` is set last; from then on `CreateContext` throws.
        Frozen = true;
    }

    internal void RemoveOwner(string owner)
    {
        if (_endingOwners.Add(owner)) ValriLioExtensions.NotifyOwnerEnding(owner);
        Hooks.RemoveOwner(owner);
        ValriLioRuntimeRegistry.RemoveOwner(owner);
        // Lifetime cleanup errors become faults; the owner is already in `_endingOwners`, so
        // `Fault` does not notify again.
        if (_lifetimes.Remove(owner, out ValriLioLifetime? lifetime))
        {
            foreach (Exception error in lifetime.Cleanup()) Fault(owner, error);
        }
        // The owner stays in `_endingOwners` and `_faults`, so `IsOwnerActive` stays false
        // afterwards.
        _contexts.Remove(owner);
        _scenes.Remove(owner);
    }

    private void Fault(string owner, Exception error)
    {
        if (_endingOwners.Add(owner)) ValriLioExtensions.NotifyOwnerEnding(owner);
        // Only the base exception's message is kept.
        _faults[owner] = error.GetBaseException().Message;
        ValriLioEnvironmentService.Invalidate($"ModHookFault:{owner}");
        GD.PushWarning($"[Mod:{owner}] 扩展点或清理失败，需要重启：{error.GetBaseException().Message}");
    }

    /// <summary>
    /// Publishes a battle notification to the current session; like MountUi, a mod whose hook
    /// throws is isolated (already faulted) and the battle goes on.
    /// </summary>
    public static void PublishIsolated<T>(ValriLioNotificationPoint<T> point, T payload)
    {
        try
        {
            // Only `ValriLioHookCallbackException` is swallowed; any other exception reaches the
            // caller.
            Current?.Hooks.Publish(point, payload);
        }
        catch (ValriLioHookCallbackException)
        {
        }
    }

    public static void MountUi(Control root)
    {
        ValriLioRuntimeSession? session = Current;
        // Skips the work when there is no session, the root is freed, or no handler listens on the
        // UI mount point.
        if (session is null || !GodotObject.IsInstanceValid(root) || !session.Hooks.HasHandlers(ValriLioHookPoints.UiMount.Id)) return;
        try
        {
            session.Hooks.PublishForOwners<ValriLioUiMountEvent>(ValriLioHookPoints.UiMount, owner =>
            {
                // Each mount gets a fresh child scope under the owner's scene scope, so repeated
                // mounts clean up independently.
                ValriLioLifetime scope = session._scenes[owner].CreateChildScope();
                Control container = new()
                {
                    Name = $"ModUi_{owner.Replace('.', '_')}",
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                // The container fills the root, and its Ignore mouse filter lets input reach the
                // UI beneath it.
                container.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect, Control.LayoutPresetMode.Minsize);
                root.AddChild(container);
                scope.TrackNode(container);
                // When the root leaves the tree, the handler unsubscribes itself and cleans the
                // scope; each cleanup error faults the owner.
                void SceneReady()
                {
                    root.TreeExited -= SceneReady;
                    foreach (Exception error in scope.Cleanup()) session.Fault(owner, error);
                }
                root.TreeExited += SceneReady;
                // If the scope is cleaned first, this detaches the handler so it never fires
                // later; the validity check avoids touching a freed root.
                scope.Track(() => { if (GodotObject.IsInstanceValid(root)) root.TreeExited -= SceneReady; });
                return new ValriLioUiMountEvent { Root = container, SceneLifetime = scope };
            });
        }
        catch (ValriLioHookCallbackException)
        {
            // 局部扩展已隔离，原版 UI 继续可用。
        }
    }

    /// <summary>
    /// Builds one NUL-separated line per content registration, per hook of the owner, per schema
    /// signature and per installed contract. The lines are sorted ordinally, joined with newlines
    /// and hashed with SHA-256 into 64 lowercase hex characters. Contract lines cover every
    /// installed point whatever the owner, so a change to the contracts changes every owner's hash.
    /// </summary>
    internal static string ResolutionHash(string owner)
    {
        List<string> values = [];
        foreach (KeyValuePair<string, Dictionary<string, ValriLioRuntimeRegistry.Registration>> pair in ValriLioRuntimeRegistry.GetRegistrations().OrderBy(pair => pair.Key, StringComparer.Ordinal))
        foreach (KeyValuePair<string, ValriLioRuntimeRegistry.Registration> registration in pair.Value.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            ValriLioRuntimeRegistry.Registration current = registration.Value;
            if (!string.Equals(current.OwnerMod, owner, StringComparison.OrdinalIgnoreCase)) continue;
            values.Add($"content\0{pair.Key}\0{registration.Key}\0{current.ContentId}\0{current.IsEffective}\0{current.IsOverride}");
        }
        if (Current is not null)
        {
            foreach (ValriLioHookSnapshot hook in Current.Hooks.GetSnapshot().Where(hook => string.Equals(hook.OwnerId, owner, StringComparison.OrdinalIgnoreCase)))
            {
                // Hooks on local-presentation points record "local" instead of their active flag,
                // so toggling them does not change the hash.
                string activation = ValriLioExtensionCatalog.Installed.Any(point => point.Id == hook.PointId && point.LocalPresentation) ? "local" : hook.Active.ToString();
                values.Add($"hook\0{hook.PointId}\0{hook.RegistrationId}\0{hook.Kind}\0{activation}\0{hook.Order}");
            }
        }
        values.AddRange(ValriLioNetworkService.GetSchemaSignatures(owner));
        values.AddRange(ValriLioDataService.GetSchemaSignatures(owner));
        foreach (ValriLioExtensionDescriptor point in ValriLioExtensionCatalog.Installed)
            values.Add($"contract\0{point.Id}\0{point.Authority}\0{point.Modifiable}\0{point.LocalPresentation}\0{point.PayloadType.FullName}");
        // Sorting makes the hash independent of dictionary and snapshot enumeration order.
        values.Sort(StringComparer.Ordinal);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\n', values)))).ToLowerInvariant();
    }

    public void Dispose()
    {
        Hooks.Dispose();
        // Later plan entries are removed first (B at 1 before A at 0). `ToArray` is needed because
        // `RemoveOwner` mutates `_lifetimes` during the loop.
        foreach (string owner in _lifetimes.Keys.OrderByDescending(id => _order.GetValueOrDefault(id)).ToArray()) RemoveOwner(owner);
        // Only the session that is still `Current` ends the battle and clears `Current`.
        if (ReferenceEquals(Current, this))
        {
            ValriLioExtensions.EndBattle();
            Current = null;
        }
    }

    /// <summary>
    /// Owners missing from the plan get the caller's fallback.
    /// </summary>
    internal int GetUpdateLoadOrder(string owner, int fallback) => _order.GetValueOrDefault(owner, fallback);
}
