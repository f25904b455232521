using Godot;

/// <summary>
/// An armour piece a character can wear (cone, bucket, screen door ...), as a .tres holds it.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseArmorSlotConfig : Resource
{
    [Export] public string armorName = "";
    [Export] public double hitpoints = 370;
    // ARMOR_METHOD_FLAGS bits.
    [Export] public int armorMethodFlags = (int)(TowerDefenseEnum.ARMOR_METHOD_FLAGS.HELM | TowerDefenseEnum.ARMOR_METHOD_FLAGS.DAMAGEABLE);
    // Remaining-hitpoint fractions at which the armour shows its next worn stage.
    [Export] public float[] damagePoints = { 2f / 3f, 1f / 3f };
}
