using Xunit;

// Pure rules of reaching and finishing a level. Only static C# is reached; no GodotObject is made.
public class LevelFlowTests
{
    [Fact]
    public void AZombieReachesTheHouseOnlyPastTheMowersPlace()
    {
        // Ground from x = 100, cells 80 wide: the mower waits at 60, the house begins left of 20.
        Assert.False(TowerDefenseBattleProcess.ReachedHouse(60, 100, 80));
        Assert.False(TowerDefenseBattleProcess.ReachedHouse(20, 100, 80));
        Assert.True(TowerDefenseBattleProcess.ReachedHouse(19, 100, 80));
    }

    [Fact]
    public void AChooseLevelsSeedBankIsCutToItsChooseLimit()
    {
        Assert.Equal(6, TowerDefenseLevelSeedBankConfig.ResolveSlotCount(9, TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE, 6));
        Assert.Equal(9, TowerDefenseLevelSeedBankConfig.ResolveSlotCount(9, TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE, -1));
        Assert.Equal(9, TowerDefenseLevelSeedBankConfig.ResolveSlotCount(9, TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.PRESET, 6));
    }
}
