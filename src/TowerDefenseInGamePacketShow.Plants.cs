// Seed bank cards a plant changes.
public partial class TowerDefenseInGamePacketShow
{
    /// <summary>Covers the card with another packet (with its override); the card stays where it is.</summary>
    public void Cover(TowerDefensePacketConfig packetConfig, TowerDefensePacketOverride packetOverride)
    {
        if (!IsInstanceValid(packetConfig))
            return;
        packetConfig._override = packetOverride;
        Init(packetConfig);
    }
}
