/// <summary>
/// Bits of a character's int physiqueTypeFlags (TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE).
/// </summary>
public static class CharacterPhysiqueType
{
    // Spiked armour: it hurts what crushes it and bursts wheels.
    public const int Armor = (int)TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE.SPIKE;
}
