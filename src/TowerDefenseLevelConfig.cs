using Godot;

/// <summary>
/// A level of the level lists: its features in data, its rules and reward set in the inspector.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelConfig : TowerDefenseLevelNewConfig
{
    [Export] public GeneralEnum.HOMEWORLD homeWorld = GeneralEnum.HOMEWORLD.NOONE;
    [Export] public TowerDefenseEnum.LEVEL_FINISH_METHOD finishMethod = TowerDefenseEnum.LEVEL_FINISH_METHOD.WAVE;
    [Export] public TowerDefenseEnum.LEVEL_SEEDBANK_METHOD packetBankMethod = TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE;
    // -1 for no limit.
    [Export] public int choosePacketLimit = -1;
    [Export] public TowerDefenseEnum.LEVEL_REWARDTYPE rewardType = TowerDefenseEnum.LEVEL_REWARDTYPE.NOONE;
    // The packet or collectable the win gives.
    [Export] public string rewardName = "";
    [Export] public int rewardCoin;
}
