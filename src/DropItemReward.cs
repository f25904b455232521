using System;
using Godot;

/// <summary>
/// Packets that stand for a drop item: picking the name gives a packet config carrying the item,
/// and spawning it drops the item instead of a card.
/// </summary>
public static class DropItemReward
{
    public static bool TryCreatePacket(string packetName, out TowerDefensePacketConfig packet)
    {
        packet = null;
        DropItemConfig item = DropItemRegistry.GetByName(packetName);
        if (item == null) return false;
        packet = new TowerDefensePacketConfig { saveKey = packetName, dropItem = item, dropAmount = 1 };
        return true;
    }

    /// <summary>
    /// Drops amount items at pos; currency goes to the account's sun ledger, anything else through
    /// the falling object pool. velocity is asked once per item.
    /// </summary>
    public static void Spawn(DropItemConfig item, int amount, EconomyAccountId accountId, Vector2 pos, Func<Vector2> velocity, double gravity, double height)
    {
        var manager = TowerDefenseManager.Instance;
        if (item == null || !GodotObject.IsInstanceValid(manager)) return;
        for (int i = 0; i < amount; i++)
        {
            if (item.Category == DropCategory.Currency)
                manager.CreateRegisteredSunDrop(item, accountId, pos, item.Value, TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY, height, velocity(), gravity);
            else
                manager.FallingObjectItemCreate(item.Id, pos, height, velocity(), gravity);
        }
    }
}
