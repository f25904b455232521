using Godot;

/// <summary>
/// Conveyor-belt levels: packets arrive on the seed bank for free, one every interval seconds,
/// picked from the level's list; each can be planted once.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureConveyorBelt : TowerDefenseBattleFeature
{
    public sealed class ConveyorConfig
    {
        public string type = "Default";
        public double interval = 8;
        public Godot.Collections.Array packetList = new();
    }

    public ConveyorConfig config;
    private double _timer;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        config = new ConveyorConfig
        {
            type = data.GetValueOrDefault("Type", "Default").AsString(),
            interval = data.GetValueOrDefault("Interval", 8.0).AsDouble(),
            packetList = data.GetValueOrDefault("PacketList", new Godot.Collections.Array()).AsGodotArray(),
        };
        _timer = config.interval;
    }

    /// <summary>
    /// The host sends a random packet of the list every interval seconds while the bank has room.
    /// </summary>
    public override void Process(double delta)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || config.packetList.Count == 0 || (_timer -= delta) > 0) return;
        _timer = config.interval;
        var manager = TowerDefenseManager.Instance;
        if (manager.GetSeedBankList().Count >= manager.seedbankPacketMax) return;
        var packet = TowerDefenseManager.GetPacketConfig(config.packetList.PickRandom().AsString());
        if (!IsInstanceValid(packet) || !IsInstanceValid(SpawnPacket(packet))) return;
        if (Global.IsMultiplayerMode) MultiPlayerManager.Instance.SendConveyorSpawn(packet.saveKey, config.type);
    }

    /// <summary>Puts a free, one-use packet on the seed bank.</summary>
    public TowerDefenseInGamePacketShow SpawnPacket(TowerDefensePacketConfig packetConfig)
    {
        TowerDefenseInGameSeedBank seedBank = TowerDefenseManager.Instance.GetSeedBank();
        if (!IsInstanceValid(seedBank) || !IsInstanceValid(packetConfig)) return null;
        var packet = seedBank.AddPacket(packetConfig, false);
        packet.useCost = packet.showCost = false;
        packet.plantOnce = true;
        packet.start = true;
        packet.StartInit();
        return packet;
    }
}
