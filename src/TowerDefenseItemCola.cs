/*
 * Item effect: a PeaCola plant target is healed up to its saved hitpoints, then any target gets a
 * 15-unit haste buff scaling time by 2.
 */
using Godot;

[Tool]
public partial class TowerDefenseItemCola : TowerDefenseItem
{
    protected override string TargetUseClip => "Idle";
    public override void ClearFromMap()
    {
        RemoveWithoutDeath();
    }

    protected override void ApplyToTarget(TowerDefenseCharacter target)
    {
        if (target is TowerDefensePlantPeaCola)
        {
            // Missing health, e.g. saved 300 minus current 120 heals 180; a zero or negative gap
            // heals nothing.
            var dHealth = target.instance.hitpointsSave - target.instance.hitpoints;
            if (dHealth > 0) 
                target.Health(dHealth);
        }
        target.BuffAdd(new TowerDefenseCharacterBuffOverallHaste()
        {
            key = "ItemColaHaste", time = 15, timeScaleValue = 2.0f
        });
    }
}
