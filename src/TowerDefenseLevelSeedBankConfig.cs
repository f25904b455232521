using Godot;

/// <summary>
/// How a level's seed bank is filled.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelSeedBankConfig : Resource
{
    [Export] public TowerDefenseEnum.LEVEL_SEEDBANK_METHOD method = TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE;
    // Most packets the player may choose; -1 for no limit.
    [Export] public int choosePacketLimit = -1;

    /// <summary>
    /// The unlocked slot count, cut to the choose limit when the player chooses the packets.
    /// </summary>
    public static int ResolveSlotCount(int slotCount, TowerDefenseEnum.LEVEL_SEEDBANK_METHOD method, int choosePacketLimit) =>
        method == TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE && choosePacketLimit >= 0
            ? Mathf.Min(slotCount, choosePacketLimit)
            : slotCount;
}
