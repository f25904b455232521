using Godot;

/// <summary>
/// One armour piece worn by a character, with its remaining hitpoints.
/// </summary>
public partial class TowerDefenseArmorInstance : Resource
{
    public TowerDefenseArmorSlotConfig slotConfig;
    public double hitPoints, hitpointsSave;
    public int armorMethodFlags;
    public bool isRemove;
    // Worn stages already shown (index into slotConfig.damagePoints).
    public int stage;

    public TowerDefenseArmorInstance() { }

    public TowerDefenseArmorInstance(TowerDefenseArmorSlotConfig config)
    {
        slotConfig = config;
        hitPoints = hitpointsSave = config.hitpoints;
        armorMethodFlags = config.armorMethodFlags;
    }

    public string ArmorName => slotConfig?.armorName ?? "";

    public bool Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS flag) => (armorMethodFlags & (int)flag) != 0;
}
