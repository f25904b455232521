using Godot;
using Godot.Collections;

/// <summary>
/// What present boxes share: the packet a box turns into, where in its cell that packet can go
/// and the spawn that replaces the box.
/// </summary>
public static class TowerDefensePlantPresentBox
{
    /// <summary>The packet bank a box of this name draws its plants from.</summary>
    public static TowerDefensePacketBankData GetReplacementPlantBank(string boxName) => TowerDefenseManager.GetPacketBankData(boxName);

    /// <summary>A spawn copy of the packet saveKey, hypnotized or not; null for an unknown packet.</summary>
    public static TowerDefensePacketConfig CreateReplacementPacket(string saveKey, bool hypnotized)
    {
        var packet = TowerDefenseManager.GetPacketConfig(saveKey)?.CreateSpawnRuntimeCopy();
        if (packet != null)
            packet.overrideHypnoses = hypnotized;
        return packet;
    }

    /// <summary>
    /// Whether the packet can be planted in the cell. With replaceOccupant a plant standing there
    /// does not block it: it becomes the target the replacement suppresses.
    /// </summary>
    public static bool TryGetReplacementTarget(TowerDefensePacketConfig packet, TowerDefenseCellInstance cell, bool replaceOccupant, out TowerDefenseCharacter target)
    {
        target = null;
        if (!GodotObject.IsInstanceValid(packet) || !GodotObject.IsInstanceValid(cell))
            return false;
        if (cell.CanPacketPlant(packet))
            return true;
        if (!replaceOccupant || !cell.CanPacketPlant(packet, true))
            return false;
        foreach (var character in cell.GetCharacterList())
        {
            if (character is TowerDefensePlant && !character.IsDie() && character.config?.plantGridOverrideType == TowerDefenseEnum.PLANTGRIDTYPE.NOONE)
            {
                target = character;
                return true;
            }
        }
        return false;
    }

    /// <summary>Plants the packet in the cell in place of target (removed without death effects).</summary>
    public static TowerDefenseCharacter SpawnReplacement(TowerDefensePacketConfig packet, TowerDefenseCellInstance cell, TowerDefenseCharacter target,
        bool visible, EconomyAccountId accountId, bool attackReady)
    {
        if (!GodotObject.IsInstanceValid(packet) || !GodotObject.IsInstanceValid(cell))
            return null;
        if (GodotObject.IsInstanceValid(target))
        {
            target.suppressDeathrattles = true;
            target.Destroy();
        }
        return packet.Plant(cell.gridPos, visible, attackReady, accountId);
    }

    /// <summary>The spawn state peers apply to the replacement: awake and visible, replacing target.</summary>
    public static Dictionary CreateReplacementSpawnState(TowerDefenseCharacter target, bool hypnotized) => new()
    {
        ["spawn_sleep"] = false,
        ["spawn_wake_up"] = true,
        ["spawn_invisible"] = false,
        ["spawn_hypnotized"] = hypnotized,
        ["replaced_sync_id"] = GodotObject.IsInstanceValid(target) ? target.syncId : -1,
    };
}
