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
        // A container lays out Controls only: each card sits centred in a slot of its size.
        var slot = new Control { CustomMinimumSize = packet.cardSize, MouseFilter = MouseFilterEnum.Ignore };
        slot.AddChild(packet);
        packet.Position = packet.cardSize * 0.5f;
        (packetContainer ?? (Node)this).AddChild(slot);
        packetList.Add(packet);
        // A used one-use card frees itself: its place in the bank goes with it.
        packet.TreeExiting += () => packetList.Remove(packet);
        packet.TreeExited += slot.QueueFree;
        PacketPickControl pickControl = TowerDefenseManager.Instance.GetPacketPickControl();
        if (pickControl != null) packet.OnPressed += pickControl.PickPacket;
        if (start) packet.StartInit();
        return packet;
    }
}
