using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// The game's resource tables, filled from registries under res://Asset/Config. The small config
/// tables load at start; the characters (packets, scenes, sprites) and packet banks are the full
/// gameplay set, loaded on a worker thread when a screen asks for it.
/// </summary>
public partial class ResourceManager : Node
{
    public static ResourceManager Instance { get; private set; }

    /// <summary>
    /// name -> { "Scene": character scene, "Sprite": sprite scene, "Packet": packet config }.
    /// </summary>
    private const string CharacterRegistryPath = "res://Asset/Config/Character/CharacterResource.json";
    /// <summary>
    /// table name (MAPS, MOWERS, ...) -> { name -> path }, and effect_dirt_name -> { homeworld -> effect }.
    /// </summary>
    private const string GameplayRegistryPath = "res://Asset/Config/GameplayResource.json";
    private const string LevelResourcePath = "res://Asset/Config/Level/LevelResource.json";

    private static Json _levelResource;
    /// <summary>
    /// The level lists: data[listName]["Chapter"][i]["Level"][j] with SaveKey, OpenKey and the
    /// level config per difficulty.
    /// </summary>
    public static Json LEVEL_RESOURCE => _levelResource ??= GD.Load<Json>(LevelResourcePath);

    public readonly Dictionary<string, Resource> TOWERDEFENSE_PACKETS = new();
    public readonly Dictionary<string, PackedScene> TOWERDEFENSE_CHARCATERS = new();
    public readonly Dictionary<string, TowerDefensePacketBankData> TOWERDEFENSE_PACKETBANKS = new();
    /// <summary>
    /// Every sprite scene by name. BuiltInSprites holds only those of the game's own registry.
    /// </summary>
    public readonly Dictionary<string, Resource> CHARCTAER_SPRITE = new();
    public readonly Dictionary<string, Resource> BuiltInSprites = new();
    public readonly Dictionary<string, Resource> MAPS = new();
    public readonly Dictionary<string, Resource> MOWERS = new();
    public readonly Dictionary<string, Resource> SHOVELS = new();
    public readonly Dictionary<string, Resource> COLLECTABLES = new();
    public readonly Dictionary<string, Resource> TUTORIALS = new();
    public readonly Dictionary<string, Resource> TALKS = new();
    public readonly Dictionary<string, Resource> PROJECTILE_CONFIG = new();
    public readonly Dictionary<string, Resource> TOWERDEFENSE_LEVEL_EVENT = new();
    /// <summary>
    /// Dirt effect per homeworld (keyed by the enum as int); read through Get("effect_dirt_name").
    /// </summary>
    public Godot.Collections.Dictionary effect_dirt_name;

    private Dictionary<string, TowerDefensePacketConfig> _gardenPlants = new();
    /// <summary>
    /// The plant packets, the catalog of the zen garden.
    /// </summary>
    public IReadOnlyDictionary<string, TowerDefensePacketConfig> GardenPlants => _gardenPlants;
    /// <summary>
    /// True while the zen garden screen shows plants outside a battle.
    /// </summary>
    public bool GardenPresentation { get; set; }

    private GameplayResourceLoadState _gameplayResourceLoadState = GameplayResourceLoadState.NotLoaded;
    // Full-set requests in flight: path and the table entry it fills.
    private readonly List<(string Path, Action<Resource> Store)> _pending = new();
    // Keeps the shared character dependencies cached while the characters load.
    private readonly List<Resource> _sharedDependencies = new();

    public override void _EnterTree()
    {
        Instance = this;
        var registry = GD.Load<Json>(GameplayRegistryPath)?.Data.AsGodotDictionary() ?? new Godot.Collections.Dictionary();
        var tables = new Dictionary<string, Dictionary<string, Resource>>
        {
            ["MAPS"] = MAPS, ["MOWERS"] = MOWERS, ["SHOVELS"] = SHOVELS, ["COLLECTABLES"] = COLLECTABLES,
            ["TUTORIALS"] = TUTORIALS, ["TALKS"] = TALKS, ["PROJECTILE_CONFIG"] = PROJECTILE_CONFIG,
            ["TOWERDEFENSE_LEVEL_EVENT"] = TOWERDEFENSE_LEVEL_EVENT,
        };
        foreach (var (table, entries) in tables)
            foreach (var (name, path) in registry.GetValueOrDefault(table, new Godot.Collections.Dictionary()).AsGodotDictionary())
                entries[name.AsString()] = GD.Load(ProjectResourceUidCache.ResolveResourcePath(path.AsString()));
        if (registry.TryGetValue("effect_dirt_name", out var dirt))
        {
            // JSON keys are strings; the table is read with the homeworld as int.
            effect_dirt_name = new Godot.Collections.Dictionary();
            foreach (var (world, effect) in dirt.AsGodotDictionary())
                effect_dirt_name[world.AsString().ToInt()] = effect;
        }
    }

    public async Task EnsureFullGameplayResourcesReadyAsync()
    {
        if (_gameplayResourceLoadState == GameplayResourceLoadState.NotLoaded)
            RequestFullGameplayResources();
        while (_gameplayResourceLoadState == GameplayResourceLoadState.Loading
            && _pending.Any(p => ResourceLoader.LoadThreadedGetStatus(p.Path) == ResourceLoader.ThreadLoadStatus.InProgress))
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        FinishFullGameplayResources();
    }

    /// <summary>
    /// Makes sure the full gameplay set is loaded, loading the rest on this thread if needed.
    /// reason names the caller in the log.
    /// </summary>
    public void RequireFullGameplayResourcesReady(string reason)
    {
        if (_gameplayResourceLoadState == GameplayResourceLoadState.Ready) return;
        GD.Print($"[ResourceManager] loading gameplay resources now for {reason}");
        if (_gameplayResourceLoadState == GameplayResourceLoadState.NotLoaded)
            RequestFullGameplayResources();
        FinishFullGameplayResources();
    }

    public Variant GetPacket(string packetName)
    {
        RequireFullGameplayResourcesReady(nameof(GetPacket));
        return packetName != null && TOWERDEFENSE_PACKETS.TryGetValue(packetName, out var packet) ? packet : default(Variant);
    }

    public IEnumerable<string> GetPacketNames()
    {
        RequireFullGameplayResourcesReady(nameof(GetPacketNames));
        return TOWERDEFENSE_PACKETS.Keys;
    }

    public PackedScene GetCharacterScene(string characterName)
    {
        RequireFullGameplayResourcesReady(nameof(GetCharacterScene));
        return characterName != null && TOWERDEFENSE_CHARCATERS.TryGetValue(characterName, out var scene) ? scene : null;
    }

    public PackedScene GetCharacterSprite(string spriteName)
    {
        RequireFullGameplayResourcesReady(nameof(GetCharacterSprite));
        return spriteName != null && CHARCTAER_SPRITE.TryGetValue(spriteName, out var sprite) ? sprite as PackedScene : null;
    }

    private void RequestFullGameplayResources()
    {
        _gameplayResourceLoadState = GameplayResourceLoadState.Loading;
        var registryJson = GD.Load<Json>(CharacterRegistryPath);
        try
        {
            // Shared dependencies first, so the character scenes find them in the cache.
            var manifest = GD.Load<Json>(CharacterSharedDependencyManifest.ResourcePath);
            foreach (string path in CharacterSharedDependencyManifest.ReadSharedPaths(manifest, registryJson))
                Request(path, _sharedDependencies.Add);
        }
        catch (InvalidOperationException exception)
        {
            GD.PushError($"[ResourceManager] shared dependencies not preloaded: {exception.Message}");
        }
        var registry = registryJson?.Data.AsGodotDictionary() ?? new Godot.Collections.Dictionary();
        foreach (var (key, value) in registry)
        {
            string name = key.AsString();
            var entry = value.AsGodotDictionary();
            if (entry.TryGetValue("Scene", out var scene))
                Request(scene.AsString(), r => TOWERDEFENSE_CHARCATERS[name] = r as PackedScene);
            if (entry.TryGetValue("Sprite", out var sprite))
                Request(sprite.AsString(), r => BuiltInSprites[name] = CHARCTAER_SPRITE[name] = r);
            if (entry.TryGetValue("Packet", out var packet))
                Request(packet.AsString(), r => TOWERDEFENSE_PACKETS[name] = r);
        }
        var gameplay = GD.Load<Json>(GameplayRegistryPath)?.Data.AsGodotDictionary() ?? new Godot.Collections.Dictionary();
        foreach (var (name, path) in gameplay.GetValueOrDefault("TOWERDEFENSE_PACKETBANKS", new Godot.Collections.Dictionary()).AsGodotDictionary())
            Request(path.AsString(), r => TOWERDEFENSE_PACKETBANKS[name.AsString()] = r as TowerDefensePacketBankData);
    }

    private void Request(string path, Action<Resource> store)
    {
        path = ProjectResourceUidCache.ResolveResourcePath(path);
        if (string.IsNullOrWhiteSpace(path)) return;
        if (ResourceLoader.LoadThreadedRequest(path) == Error.Ok)
            _pending.Add((path, store));
        else
            GD.PushError($"[ResourceManager] cannot load {path}");
    }

    private void FinishFullGameplayResources()
    {
        if (_gameplayResourceLoadState == GameplayResourceLoadState.Ready) return;
        // LoadThreadedGet waits for a request that is still loading.
        foreach (var (path, store) in _pending)
        {
            var resource = ResourceLoader.LoadThreadedGet(path);
            if (resource == null) GD.PushError($"[ResourceManager] failed to load {path}");
            else store(resource);
        }
        _pending.Clear();
        _gardenPlants = TOWERDEFENSE_PACKETS
            .Where(p => p.Value is TowerDefensePacketConfig { characterConfig: TowerDefensePlantConfig })
            .ToDictionary(p => p.Key, p => (TowerDefensePacketConfig)p.Value);
        _gameplayResourceLoadState = GameplayResourceLoadState.Ready;
    }
}
