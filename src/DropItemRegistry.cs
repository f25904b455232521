/*
 * Fills two lookup tables of drop configs, by pool id and by collectable name, from
 * ResourceManager's collectables on the first query; both getters load first and return null on a
 * miss.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Drop item configs by pool id and by collectable name, read from ResourceManager's collectables
/// the first time they are asked for.
/// </summary>
public static class DropItemRegistry
{
    private static Dictionary<ObjectManagerConfig.OBJECT, DropItemConfig> _byId;
    private static Dictionary<string, DropItemConfig> _byName;

    private static void EnsureLoaded()
    {
        // While ResourceManager is missing, the tables stay null, so the getters return null and a
        // later call tries loading again.
        if (_byId != null || ResourceManager.Instance == null) return;
        _byId = new();
        _byName = new();
        foreach (var entry in ResourceManager.Instance.COLLECTABLES)
        {
            if (entry.Value is CollectableConfig { config: DropItemConfig config })
            {
                // TryAdd keeps the first config met for a duplicate id or name.
                _byId.TryAdd(config.Id, config);
                _byName.TryAdd(entry.Key, config);
            }
        }
    }

    public static DropItemConfig GetById(ObjectManagerConfig.OBJECT id)
    {
        EnsureLoaded();
        return _byId != null && _byId.TryGetValue(id, out var config) ? config : null;
    }

    public static DropItemConfig GetByName(string name)
    {
        EnsureLoaded();
        return _byName != null && !string.IsNullOrEmpty(name) && _byName.TryGetValue(name, out var config) ? config : null;
    }
}
