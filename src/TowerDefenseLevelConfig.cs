using Godot;

/// <summary>
/// A classic level, its rules set in the inspector.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelConfig : TowerDefenseLevelBaseConfig
{
    [Export] public GeneralEnum.HOMEWORLD homeWorld = GeneralEnum.HOMEWORLD.NOONE;
    [Export] public TowerDefenseEnum.LEVEL_FINISH_METHOD finishMethod = TowerDefenseEnum.LEVEL_FINISH_METHOD.WAVE;
    [Export] public TowerDefenseEnum.LEVEL_SEEDBANK_METHOD packetBankMethod = TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE;
    // -1 for no limit.
    [Export] public int choosePacketLimit = -1;
}
