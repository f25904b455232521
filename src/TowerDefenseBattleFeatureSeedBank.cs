using System.Threading.Tasks;
using Godot;

/// <summary>
/// The seed bank the player plants from, with the bank settings of this battle.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureSeedBank : TowerDefenseBattleFeature
{
    public TowerDefenseLevelSeedBankConfig config;
    public TowerDefenseInGameSeedBank seedBank;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        config = data.GetValueOrDefault("Config", default(Variant)).AsGodotObject() as TowerDefenseLevelSeedBankConfig;
        seedBank = control.GetNodeOrNull<TowerDefenseInGameSeedBank>("%SeedBank");
    }

    /// <summary>
    /// Choose and preset levels start with the packets of the level's "PacketList", as many as the
    /// unlocked slots (cut to the choose limit) hold.
    /// </summary>
    public override Task GameInit()
    {
        var manager = TowerDefenseManager.Instance;
        int slotNum = manager.GetPacketSlotNum(config);
        var method = manager.GetCurrentPacketBankMethod();
        if (method == TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE || method == TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.PRESET)
        {
            foreach (Variant packetName in data.GetValueOrDefault("PacketList", new Godot.Collections.Array()).AsGodotArray())
            {
                if (manager.GetSeedBankList().Count >= slotNum) break;
                manager.AddPacket(packetName.AsString());
            }
        }
        return base.GameInit();
    }

    // A restored battle gets back the bank it had (LoadFeature), on as many slots as a fresh one.
    public override Task GameInitFromProgress()
    {
        TowerDefenseManager.Instance.GetPacketSlotNum(config);
        return base.GameInitFromProgress();
    }

    // The level's packets, those level events added (their opening events do not run again on a
    // restore) and the conveyor's one-use packets.
    public override Godot.Collections.Dictionary SaveFeature()
    {
        var packets = new Godot.Collections.Array();
        foreach (var packet in TowerDefenseManager.Instance.GetSeedBankList())
            packets.Add(new Godot.Collections.Dictionary { ["Name"] = packet.config.saveKey, ["Override"] = packet.config._override?.Export() ?? new(), ["PlantOnce"] = packet.plantOnce });
        return new() { ["Packets"] = packets };
    }

    public override void LoadFeature(Godot.Collections.Dictionary saved, TowerDefenseLevelSaveConfigCSharp owner)
    {
        foreach (Variant item in saved.GetValueOrDefault("Packets", new Godot.Collections.Array()).AsGodotArray())
        {
            var packet = item.AsGodotDictionary();
            string name = packet.GetValueOrDefault("Name", "").AsString();
            var overrideData = packet.GetValueOrDefault("Override", new Godot.Collections.Dictionary()).AsGodotDictionary();
            var override_ = overrideData.Count > 0 ? new TowerDefensePacketOverride() : null;
            override_?.Init(overrideData);
            if (packet.GetValueOrDefault("PlantOnce", false).AsBool())
                GetFeature<TowerDefenseBattleFeatureConveyorBelt>("ConveyorBelt")?.SpawnPacket(TowerDefenseManager.GetPacketConfig(name));
            else
                TowerDefenseManager.Instance.AddPacket(name, override_);
        }
    }
}
