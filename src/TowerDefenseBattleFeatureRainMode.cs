using Godot;

/// <summary>
/// Rain levels: packets fall from the sky onto the field and can be picked up for a while.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureRainMode : TowerDefenseBattleFeature
{
    // Seconds a fallen packet stays on the field.
    private const double PacketAliveTime = 15;

    /// <summary>Lets the packet fall from above the field over a random column.</summary>
    public TowerDefenseInGamePacketShow SpawnPacket(TowerDefensePacketConfig packetConfig)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || !IsInstanceValid(packetConfig))
            return null;
        float x = TowerDefenseManager.GetMapCellPlantPos(new Vector2I(GD.RandRange(1, manager.GetMapGridNum().X), 1)).X;
        return manager.SpawnPacket(packetConfig, new Vector2(x, manager.GetMapGridBeginPos().Y - manager.gridSize.Y), PacketAliveTime, true);
    }
}
