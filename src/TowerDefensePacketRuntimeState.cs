using Godot;
using Godot.Collections;

/// <summary>
/// Saves and restores what a packet copy carries beyond its exported values: its override,
/// whether its cost may change and the level's change-cost entries for it.
/// </summary>
public static class TowerDefensePacketRuntimeState
{
    public static void Write(TowerDefensePacketConfig packet, Dictionary data, string overrideKey, string canChangeCostKey, string changeCostListKey)
    {
        if (GodotObject.IsInstanceValid(packet._override))
            data[overrideKey] = packet._override.Export();
        data[canChangeCostKey] = packet.canChangeCost;
        var costs = new Array<int>();
        foreach (var changeCost in TowerDefenseManager.GetChangeCostList())
            if (GodotObject.IsInstanceValid(changeCost) && changeCost.saveKey == packet.saveKey)
                costs.Add(changeCost.cost);
        data[changeCostListKey] = costs;
    }

    /// <summary>A runtime copy of the packet saveKey with the state Write saved; false for an unknown packet.</summary>
    public static bool TryCreate(string saveKey, Dictionary data, string overrideKey, string canChangeCostKey, string changeCostListKey, out TowerDefensePacketConfig packet)
    {
        packet = string.IsNullOrEmpty(saveKey) ? null : TowerDefenseManager.GetPacketConfig(saveKey)?.CreateRuntimeStateCopy();
        if (packet == null)
            return false;
        if (data.TryGetValue(overrideKey, out var overrideData) && overrideData.VariantType == Variant.Type.Dictionary)
        {
            packet._override = new TowerDefensePacketOverride();
            packet._override.Init(overrideData.AsGodotDictionary());
        }
        packet.canChangeCost = data.GetValueOrDefault(canChangeCostKey, packet.canChangeCost).AsBool();
        // A restored level change-cost is added again only when the battle has none for the packet.
        var costs = data.GetValueOrDefault(changeCostListKey, new Array<int>()).AsGodotArray<int>();
        if (costs.Count > 0 && TowerDefenseManager.Instance != null
            && !TowerDefenseManager.GetChangeCostList().Exists(c => GodotObject.IsInstanceValid(c) && c.saveKey == saveKey))
            TowerDefenseManager.Instance.ChangeCostAdd(new TowerDefensePacketChangeCost { saveKey = saveKey, cost = costs[^1] });
        return true;
    }
}
