// The attack speed the running buffs give a character.
public sealed partial class TowerDefenseCharacterBuff
{
    /// <summary>
    /// The product of the attack speed buffs (coffee, attack speed down); withTimeMagic also
    /// counts the time magic that slows everything the character does.
    /// </summary>
    public double GetAttackSpeedMultiplier(bool withTimeMagic)
    {
        double multiplier = 1.0;
        foreach (var running in buffDictionary.Values)
            if (running is TowerDefenseCharacterBuffTimeMagic speed && (withTimeMagic || running.GetType() != typeof(TowerDefenseCharacterBuffTimeMagic)))
                multiplier *= speed.timeScaleValue;
        return multiplier;
    }
}
