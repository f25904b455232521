using Godot;

/// <summary>
/// The row of packets the player plants from.
/// </summary>
public partial class TowerDefenseInGameSeedBank : Control
{
    [Export] public Container packetContainer;

    public Godot.Collections.Array<TowerDefenseInGamePacketShow> packetList = new();

    /// <summary>
    /// Adds a packet for config; with start it begins its cooldown at once.
    /// </summary>
    public TowerDefenseInGamePacketShow AddPacket(TowerDefensePacketConfig config, bool start)
    {
        var packet = TowerDefenseManager.CreatePacketShowWithConfig(config);
        packet.onlyDraw = false;
        (packetContainer ?? (Node)this).AddChild(packet);
        packetList.Add(packet);
        PacketPickControl pickControl = TowerDefenseManager.Instance.GetPacketPickControl();
        if (pickControl != null) packet.OnPressed += pickControl.PickPacket;
        if (start) packet.StartInit();
        return packet;
    }
}
