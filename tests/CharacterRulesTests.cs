using Xunit;

// The characters' pure rules: a magnet shield takes damage before the armour and the body.
// Nothing here constructs a GodotObject.
public class CharacterRulesTests
{
    [Fact]
    public void MagnetShieldAbsorbsDamageFirstAndPassesTheRest()
    {
        double shield = 50;
        Assert.Equal(30, TowerDefenseCharacterInstance.AbsorbShield(ref shield, 80));
        Assert.Equal(0, shield);
        Assert.Equal(40, TowerDefenseCharacterInstance.AbsorbShield(ref shield, 40));
    }
}
