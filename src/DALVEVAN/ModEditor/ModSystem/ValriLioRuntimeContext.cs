using System;
using System.Collections.Generic;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// What a mod's Initialize receives: its manifest and files, its lifetime, the legacy hooks and the
/// extension points (registered in its load order), its content registrations and its services.
/// </summary>
public sealed class ValriLioRuntimeContext
{
    private readonly Dictionary<Type, object> _services = [];
    private ValriLioRuntimeSession? _session;

    internal ValriLioRuntimeContext(ValriLioManifest manifest, string root, ValriLioHookDispatcher.OwnerHooks hooks, ValriLioLifetime lifetime, ValriLioCapabilities capabilities)
    {
        Manifest = manifest;
        Root = root;
        Hooks = hooks;
        Lifetime = lifetime;
        Capabilities = capabilities;
        Services = new ValriLioGameServices(this);
    }

    public ValriLioManifest Manifest { get; }
    public string ModId => Manifest.Id;
    /// <summary>Folder holding the mod's extracted runtime files.</summary>
    public string Root { get; }
    public ValriLioHookDispatcher.OwnerHooks Hooks { get; }
    public ValriLioLifetime Lifetime { get; }
    public ValriLioCapabilities Capabilities { get; }
    public ValriLioGameServices Services { get; }
    /// <summary>The saved settings the mod starts with.</summary>
    public IReadOnlyDictionary<string, object> Settings { get; internal set; } = new Dictionary<string, object>();
    internal int UpdateLoadOrder { get; set; }

    public ValriLioCharacterService Characters => GetOrCreateService(() => new ValriLioCharacterService(ModId));
    public ValriLioCombatService Combat => GetOrCreateService(() => new ValriLioCombatService(ModId));
    public ValriLioCardService Cards => GetOrCreateService(() => new ValriLioCardService(ModId));
    public ValriLioEconomyService Economy => GetOrCreateService(() => new ValriLioEconomyService());
    public ValriLioModeService Modes => GetOrCreateService(() => new ValriLioModeService(ModId));
    public ValriLioDataService Data => GetOrCreateService(() => new ValriLioDataService(ModId));
    public ValriLioNetworkService Network => GetOrCreateService(() => new ValriLioNetworkService(ModId));
    /// <summary>Only a mod loaded into the runtime session can report updates.</summary>
    public ValriLioUpdateService Updates => GetOrCreateService(() => Lifetime.Track(new ValriLioUpdateService(_session!, ModId, Manifest.Name, Manifest.Version, UpdateLoadOrder, ValriLioUpdateInbox.Shared)));

    internal void AttachServiceSession(ValriLioRuntimeSession session) => _session = session;

    internal T GetOrCreateService<T>(Func<T> create) where T : class
    {
        if (!_services.TryGetValue(typeof(T), out var service)) _services[typeof(T)] = service = create();
        return (T)service;
    }

    public void Subscribe<T>(ValriLioEventPoint<T> point, Action<T, ValriLioEventContext> handler)
        => ValriLioExtensions.Register(ModId, UpdateLoadOrder, point.Id, typeof(T), handler);

    public void Modify<T>(ValriLioModifierPoint<T> point, Func<T, ValriLioEventContext, T> handler)
        => ValriLioExtensions.Register(ModId, UpdateLoadOrder, point.Id, typeof(T), handler);

    /// <summary>Registers content (a PackedScene for "character", a level config for "level", a catalog dictionary for "catalog").</summary>
    public void RegisterContent(ValriLioContentId id, object value) => ValriLioRuntimeRegistry.Register(ModId, id, value);
}
