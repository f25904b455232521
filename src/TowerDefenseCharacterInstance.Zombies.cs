// Model queries the zombies make.
public partial class TowerDefenseCharacterInstance
{
    /// <summary>Wears armour that bursts wheels (a spiked helmet): vehicles and pogo balls pop on it.</summary>
    public bool HasBurstWheelArmor()
    {
        foreach (var armor in armorList)
            if (!armor.isRemove && armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.BURST_WHEEL)) return true;
        return false;
    }
}
