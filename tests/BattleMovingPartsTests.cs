using Xunit;

// The battle's moving parts that run without the engine: the card cooldown, the map's open lines
// and the lane a wave entry takes.
public class BattleMovingPartsTests
{
    [Fact]
    public void CardCooldownTakesThePacketOverrideThenTheMapScale()
    {
        // No override (-1): the card's own time.
        Assert.Equal(15.0, TowerDefenseInGamePacketShow.ChooseCooldown(-1, 7.5, 2));
        // An override, zero included, replaces the card's time.
        Assert.Equal(15.0, TowerDefenseInGamePacketShow.ChooseCooldown(30, 7.5, 0.5));
        Assert.Equal(0.0, TowerDefenseInGamePacketShow.ChooseCooldown(0, 7.5, 1));
    }

    [Fact]
    public void MapConfigLineUseListsLinesFromLineOne()
    {
        bool[] lineUse = [false, true, false];
        Assert.False(TowerDefenseBattleFeatureMap.IsConfigLineUsable(lineUse, 1));
        Assert.True(TowerDefenseBattleFeatureMap.IsConfigLineUsable(lineUse, 2));
        Assert.False(TowerDefenseBattleFeatureMap.IsConfigLineUsable(lineUse, 3));
        // Lines the config leaves out stay open.
        Assert.True(TowerDefenseBattleFeatureMap.IsConfigLineUsable(lineUse, 5));
        Assert.True(TowerDefenseBattleFeatureMap.IsConfigLineUsable([], 1));
    }

    [Fact]
    public void WaveLaneSkipsEveryClosedLaneAndWraps()
    {
        // Only lane 2 of 5 is open: from lane 3 the search wraps past 5 to reach it.
        Assert.Equal(2, TowerDefenseBattleFeatureWave.PickLane(3, 5, lane => lane == 2));
        Assert.Equal(4, TowerDefenseBattleFeatureWave.PickLane(4, 5, lane => lane >= 3));
        Assert.Equal(3, TowerDefenseBattleFeatureWave.PickLane(1, 5, lane => lane == 3));
        // Nothing open: the drawn lane stays.
        Assert.Equal(4, TowerDefenseBattleFeatureWave.PickLane(4, 5, _ => false));
    }
}
