using System;
using System.Reflection;
using Godot;
using Xunit;

// The plants' pure static rules. Private helpers are reached by reflection; none of them touches a
// static Godot field, so no GodotObject is constructed.
public class PlantTests
{
    private static T Call<T>(Type type, string name, params object[] args)
    {
        var types = Array.ConvertAll(args, a => a?.GetType() ?? typeof(string));
        var method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, types, null);
        Assert.NotNull(method);
        return (T)method.Invoke(null, args);
    }

    [Theory]
    [InlineData(0u, 0), InlineData(29u, 0)]
    [InlineData(30u, 1), InlineData(49u, 1)]
    [InlineData(50u, 2), InlineData(79u, 2)]
    [InlineData(80u, 3), InlineData(99u, 3)]
    [InlineData(100u, 0), InlineData(4294967295u, 3)]
    public void PresentNGOutcomeFromRollSplitsTheRollBy30_20_30_20(uint roll, int outcome)
        => Assert.Equal(outcome, TowerDefensePlantPresentNG.OutcomeFromRoll(roll));

    [Theory]
    // A box on the plant side: plain plant, hypnotized plant, hypnotized zombie, plain zombie.
    [InlineData(0, false, false, false)]
    [InlineData(1, false, false, true)]
    [InlineData(2, false, true, true)]
    [InlineData(3, false, true, false)]
    // On the zombie side every hypnosis flips.
    [InlineData(0, true, false, true)]
    [InlineData(1, true, false, false)]
    [InlineData(2, true, true, false)]
    [InlineData(3, true, true, true)]
    public void PresentNGResolveSpawnGivesKindAndHypnosisPerSide(int outcome, bool boxOnZombieSide, bool zombie, bool hypnotized)
    {
        TowerDefensePlantPresentNG.ResolveSpawn(outcome, boxOnZombieSide, out bool isZombie, out bool isHypnotized);
        Assert.Equal((zombie, hypnotized), (isZombie, isHypnotized));
    }

    [Theory]
    [InlineData(25L, 12L), InlineData(100L, 50L)]
    [InlineData(1L, 1L), InlineData(2L, 1L), InlineData(3L, 1L)]
    [InlineData(0L, 0L), InlineData(-5L, 0L)]
    [InlineData(long.MaxValue, long.MaxValue / 2)]
    public void SunFlowerPresmGetRefractedAmountHalvesWithAFloorOfOne(long amount, long refracted)
        => Assert.Equal(refracted, TowerDefensePlantSunFlowerPresm.GetRefractedAmount(amount));

    [Fact]
    public void CactusTallnutClampSpikeJitterKeepsTheSpikeInsideTheBody()
    {
        var body = new Rect2(-4, -60, 8, 60);
        Vector2 Clamp(Vector2 offset, Vector2 jitter, Rect2 rect) => Call<Vector2>(typeof(TowerDefensePlantCactusTallnut), "ClampSpikeJitter", offset, jitter, rect);
        // Past the right edge only the way to the edge is left.
        Assert.Equal(new Vector2(4, 0), Clamp(new Vector2(0, -30), new Vector2(10, 0), body));
        // Inside the body the jitter is kept as is.
        Assert.Equal(new Vector2(-2, 5), Clamp(new Vector2(0, -30), new Vector2(-2, 5), body));
        // Above the top edge the vertical shift stops there.
        Assert.Equal(new Vector2(0, -30), Clamp(new Vector2(0, -30), new Vector2(0, -50), body));
        // No jitter, or no body rect (no skill markers), gives no shift.
        Assert.Equal(Vector2.Zero, Clamp(new Vector2(0, -30), Vector2.Zero, body));
        Assert.Equal(Vector2.Zero, Clamp(new Vector2(0, -30), new Vector2(10, 0), new Rect2(0, 0, 0, 10)));
        Assert.Equal(Vector2.Zero, Clamp(new Vector2(0, -30), new Vector2(10, 0), new Rect2(0, 0, 10, 0)));
    }

    [Theory]
    [InlineData("Custom0", "Hacker")]
    [InlineData("Custom1", "Default"), InlineData("Custom-1", "Default")]
    [InlineData("CustomA", "Default"), InlineData("custom0", "Default")]
    [InlineData("", "Default"), InlineData(null, "Default")]
    public void CatTailTPResolveSkinNameKnowsOnlyItsCustomSkins(string? customKey, string skinName)
        => Assert.Equal(skinName, Call<string>(typeof(TowerDefensePlantCatTailTP), "ResolveSkinName", customKey));

    [Theory]
    [InlineData(1, 20.0)] // shield
    [InlineData(2, 5.0)] // impact
    [InlineData(3, 12.0)] // fist
    [InlineData(4, 30.0)] // slam
    [InlineData(5, 30.0), InlineData(0, 30.0), InlineData(-1, 30.0)] // others wait as long as the slam
    public void SuperWallnutManGetSkillIntervalIsPerSkill(int skill, double interval)
        => Assert.Equal(interval, Call<double>(typeof(TowerDefensePlantSuperWallnutMan), "GetSkillInterval", skill));

    [Theory]
    [InlineData("plant.doomsquash.jumping", "ToRestoreJumping")]
    [InlineData("plant.doomsquash.explode", "ToRestoreExplode")]
    [InlineData("plant.doomsquash.question", "ToRestoreQuestion")]
    [InlineData("plant.doomsquash.angry", "ToRestoreAngry")]
    [InlineData("plant.doomsquash.wake_up", "ToRestoreWakeUp")]
    // Any other stage (idle, finished, none) explodes.
    [InlineData("plant.doomsquash.idle", "ToExplode"), InlineData("plant.doomsquash.finished", "ToExplode")]
    [InlineData("", "ToExplode"), InlineData(null, "ToExplode")]
    public void DoomSquashRestoreEventReplaysTheSavedStage(string? stage, string stateEvent)
        => Assert.Equal(stateEvent, Call<string>(typeof(TowerDefensePlantDoomSquash), "RestoreEvent", stage));
}
