// Model queries the zombies make.
public partial class TowerDefenseCharacterInstance
{
    /// <summary>Wears armour that bursts wheels (a spiked helmet): vehicles and pogo balls pop on it.</summary>
    public bool HasBurstWheelArmor() => HasArmorWith(TowerDefenseEnum.ARMOR_METHOD_FLAGS.BURST_WHEEL);
}
