/*
 * Tests two zombie rules without building Godot objects: the zamboni's non-public static
 * restore-event lookup, reached by reflection, and how scene transition strings fill a state
 * machine. The theories map each saved stage to its re-entry event, and any other stage to
 * ToDrive. The fact parses transition lines, then starts, drives and releases the machine.
 */
using System;
using System.Reflection;
using Xunit;

// The zombies' pure rules: the zamboni's restore events and the main state machine the zombie
// builds from its scene's transitions. Nothing here constructs a GodotObject.
public class ZombieTests
{
    private static string RestoreEvent(string stage)
    {
        // If a rename or a change of binding flags hides the method, Assert.NotNull fails here
        // rather than Invoke throwing a null reference.
        var method = typeof(TowerDefenseZombieZamboniFB).GetMethod("RestoreEvent", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.NotNull(method);
        return (string)method.Invoke(null, new object[] { stage });
    }

    [Theory]
    [InlineData("zombie.zambonifb.ready", "ToRestoreReady")]
    [InlineData("zombie.zambonifb.start", "ToRestoreStart")]
    [InlineData("zombie.zambonifb.dash", "ToRestoreDash")]
    [InlineData("zombie.zambonifb.impact", "ToRestoreImpact")]
    [InlineData("zombie.zambonifb.dash_over", "ToRestoreDashOver")]
    [InlineData("zombie.zambonifb.cruise", "ToRestoreCruise")]
    public void ZamboniFBRestoreEventReentersTheSavedStage(string stage, string evt)
        => Assert.Equal(evt, RestoreEvent(stage));

    /// <summary>
    /// Approach, unrelated states, an empty name and unknown names all get the fallback.
    /// </summary>
    [Theory]
    [InlineData("zombie.zambonifb.approach")]
    [InlineData("zombie.walk")]
    [InlineData("")]
    [InlineData("zombie.unknown")]
    public void ZamboniFBRestoreEventFallsBackToDrive(string stage)
        => Assert.Equal("ToDrive", RestoreEvent(stage));

    [Fact]
    public void SceneTransitionsAddStatesWithTheirParents()
    {
        var machine = new StateMachine();
        machine.AddState("zombie.walk");
        // Lines read as from>event>to, with an optional >parent. The second line has an empty
        // from, and the third has no parent, so its parent is "". The asserts below show that
        // neither "broken line" nor "a>>b" adds a state.
        var added = TowerDefenseZombie.AddSceneTransitions(machine, new[]
        {
            "zombie.walk>ToDrive>zombie.zambonifb.approach>zombie.walk",
            ">ToRestoreDash>zombie.zambonifb.dash>zombie.walk",
            "zombie.zambonifb.approach>ToReady>zombie.zambonifb.ready",
            "broken line",
            "a>>b",
        });
        // A state is added once, with the parent of the line that added it.
        Assert.Equal(new[] { ("zombie.zambonifb.approach", "zombie.walk"), ("zombie.zambonifb.dash", "zombie.walk"), ("zombie.zambonifb.ready", "") },
            added.ConvertAll(n => (n.State.StableId, n.Parent)));
        Assert.Null(machine.GetStateById("b"));

        Assert.False(machine.IsInitialized);
        machine.Start("zombie.walk");
        Assert.True(machine.IsInitialized);
        Assert.True(machine.SendEvent("ToDrive"));
        Assert.Equal("zombie.zambonifb.approach", machine.CurrentState);
        // An empty from is taken from any state.
        Assert.True(machine.SendEvent("ToRestoreDash"));
        Assert.Equal("zombie.zambonifb.dash", machine.CurrentState);
        // ToReady is defined only from approach, so SendEvent returns false in dash and the state
        // stays unchanged.
        Assert.False(machine.SendEvent("ToReady"));
        machine.Release();
        Assert.False(machine.IsInitialized);
    }
}
