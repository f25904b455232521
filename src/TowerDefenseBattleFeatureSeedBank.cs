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

    // The progress keeps no packets: a restored battle starts with the level's own.
    public override Task GameInitFromProgress() => GameInit();
}
