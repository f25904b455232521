/*
 * Exercises GroundPathRegistry, a static table from ground type names to factories, and the
 * private IsLanding check of the self-attack buff. Because Register and IsRegistered are static,
 * each test registers its own made-up name. Names are matched without regard to case. The
 * factories return null, so nothing in the engine is created.
 */
using System;
using System.Reflection;
using Xunit;

// Pure rules of the battle's ground objects and buffs: the ground path registry and the self-attack
// buff's landing states. Factories registered here return null, so no GodotObject is made.
public class BattleGroundTests
{
    [Fact]
    public void GroundPathRegisterMakesTheTypeKnownWhateverItsCase()
    {
        // Checked first so that the later true can only come from this Register call.
        Assert.False(GroundPathRegistry.IsRegistered("TestSlime"));
        GroundPathRegistry.Register("TestSlime", () => null);
        Assert.True(GroundPathRegistry.IsRegistered("TestSlime"));
        Assert.True(GroundPathRegistry.IsRegistered("testslime"));
    }

    [Fact]
    public void GroundPathIceIsBuiltInAndUnknownOrNullTypesAreNot()
    {
        Assert.True(GroundPathRegistry.IsRegistered("Ice"));
        Assert.True(GroundPathRegistry.IsRegistered("ICE"));
        Assert.False(GroundPathRegistry.IsRegistered("Lava"));
        Assert.False(GroundPathRegistry.IsRegistered(null));
    }

    [Fact]
    public void GroundPathRegisterRefusesDuplicatesAndEmptyArguments()
    {
        GroundPathRegistry.Register("TestMud", () => null);
        // A duplicate is detected whatever its case, and the built-in Ice cannot be registered
        // again under any spelling.
        Assert.Throws<ArgumentException>(() => GroundPathRegistry.Register("TESTMUD", () => null));
        Assert.Throws<ArgumentException>(() => GroundPathRegistry.Register("ice", () => null));
        // ThrowsAny also accepts subclasses such as ArgumentNullException, so a null or blank name
        // only has to fail with some argument error.
        Assert.ThrowsAny<ArgumentException>(() => GroundPathRegistry.Register(null, () => null));
        Assert.ThrowsAny<ArgumentException>(() => GroundPathRegistry.Register(" ", () => null));
        Assert.Throws<ArgumentNullException>(() => GroundPathRegistry.Register("TestSand", null));
        // The refused null factory leaves no entry behind.
        Assert.False(GroundPathRegistry.IsRegistered("TestSand"));
    }

    [Fact]
    public void GroundPathCreateUsesTheRegisteredFactoryAndGivesNullForUnknownTypes()
    {
        int calls = 0;
        GroundPathRegistry.Register("TestTar", () => { calls++; return null; });
        Assert.Null(GroundPathRegistry.Create("testtar"));
        // Create matched "testtar" to "TestTar" and called the factory exactly once, passing its
        // null result straight through.
        Assert.Equal(1, calls);
        Assert.Null(GroundPathRegistry.Create("Lava"));
        Assert.Null(GroundPathRegistry.Create(null));
    }

    [Theory]
    [InlineData("zombie.pogo.pop", true)]
    [InlineData("zombie.attack", false)]
    [InlineData("zombie.pop.walk", false)]
    [InlineData(null, false)]
    public void SelfAttackTreatsPopStatesAsLanding(string? state, bool landing)
    {
        // IsLanding is private and static, so it is reached by reflection. The cases accept a
        // state ending in pop and reject pop in the middle, a plain attack state and null.
        var method = typeof(TowerDefenseCharacterBuffSelfAttack).GetMethod("IsLanding", BindingFlags.Static | BindingFlags.NonPublic);
        Assert.NotNull(method);
        Assert.Equal(landing, (bool)method.Invoke(null, new object[] { state }));
    }
}
