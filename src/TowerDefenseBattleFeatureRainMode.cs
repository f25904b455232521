using Godot;

/// <summary>
/// Rain levels: packets fall from the sky onto the field and can be picked up for a while.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureRainMode : TowerDefenseBattleFeature
{
    // Seconds a fallen packet stays on the field.
    private const double PacketAliveTime = 15;
    private double _timer;

    /// <summary>
    /// The host lets a random packet of the level's "PacketList" fall every "Interval" seconds.
    /// </summary>
    public override void Process(double delta)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || (_timer -= delta) > 0) return;
        _timer = data.GetValueOrDefault("Interval", 8.0).AsDouble();
        var packetList = data.GetValueOrDefault("PacketList", new Godot.Collections.Array()).AsGodotArray();
        if (packetList.Count > 0) SpawnPacket(TowerDefenseManager.GetPacketConfig(packetList.PickRandom().AsString()));
    }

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
