using System.Collections.Generic;
using Godot;

/// <summary>
/// A magnet wave (left by a shovelled plant, ShovelEventPacketSpawnConfig): on its first frame it
/// pulls up to drawNum metal armour pieces off the other camp's characters, then it is gone.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseItemMagnetWave : TowerDefenseItem
{
    public int drawNum = 1;

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint() || !inGame || isDestroy || !TowerDefenseManager.HasGameplayAuthority)
            return;
        var pulled = new List<(TowerDefenseCharacter, TowerDefenseArmorInstance)>();
        foreach (Variant target in TowerDefenseManager.Instance.GetCampTarget(camp))
        {
            if (target.AsGodotObject() is not TowerDefenseCharacter enemy || enemy.IsEffectImmune || enemy.instance == null)
                continue;
            foreach (var armor in enemy.instance.armorList)
            {
                if (pulled.Count >= drawNum)
                    break;
                if (!armor.isRemove && armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.METALLIC))
                    pulled.Add((enemy, armor));
            }
        }
        foreach (var (enemy, armor) in pulled)
            enemy.instance.ArmorDelete(armor.ArmorName);
        RemoveWithoutDeath();
    }
}
