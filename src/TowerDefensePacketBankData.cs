/*
 * Lists packet save keys by category and builds flat lists from them. GetPacketList merges all
 * categories without duplicates. The plant and zombie lists keep the merged keys whose packet's
 * character config has the matching type.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// A packet bank: the packet save keys of each category.
/// </summary>
[GlobalClass]
public partial class TowerDefensePacketBankData : Resource
{
    // Category name -> Array of packet save keys.
    [Export] public Dictionary category = new();

    /// <summary>
    /// An unknown category gives a new empty array.
    /// </summary>
    public Array GetCategory(string categoryName) =>
        category.TryGetValue(categoryName, out var list) ? list.AsGodotArray() : new Array();

    public Array GetPacketList()
    {
        var result = new Array();
        foreach (var list in category.Values)
        {
            foreach (var packet in list.AsGodotArray())
            {
                // A key found in several categories appears once, at its first position.
                if (!result.Contains(packet))
                    result.Add(packet);
            }
        }
        return result;
    }

    public Array GetPlantList() => Filter<TowerDefensePlantConfig>();

    public Array GetZombieList() => Filter<TowerDefenseZombieConfig>();

    private Array Filter<T>() where T : TowerDefenseCharacterConfig
    {
        var result = new Array();
        foreach (var packet in GetPacketList())
        {
            // Keys with no packet config are dropped.
            if (TowerDefenseManager.GetPacketConfigReadOnly(packet.AsString())?.characterConfig is T)
                result.Add(packet);
        }
        return result;
    }
}
