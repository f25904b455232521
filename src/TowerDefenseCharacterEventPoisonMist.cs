/*
 * Applies poison damage through the hurt event to one target, and only if that target stands on
 * the configured cell and is not in the source camp. ExecuteDps multiplies num by delta, so num
 * acts as a rate; the other hooks apply num in full.
 */
using Godot;
using System.Collections.Generic;

[GlobalClass]
public partial class TowerDefenseCharacterEventPoisonMist : TowerDefenseCharacterEventBase
{
    [Export] public double num = 30;
    [Export] public Vector2I cellGrid;
    [Export] public TowerDefenseEnum.CHARACTER_CAMP sourceCamp = TowerDefenseEnum.CHARACTER_CAMP.NOONE;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(pos, target, num, cellGrid, sourceCamp);
    }

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        // For example, num 30 with a delta of 0.016 deals 0.48 damage this tick.
        Run(pos, target, num * delta, cellGrid, sourceCamp);
    }

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        Run(projectile.GlobalPosition, target, num, cellGrid, sourceCamp);
    }

    public static void Run(Vector2 pos, TowerDefenseCharacter target, double num = 30, Vector2I cellGrid = default, TowerDefenseEnum.CHARACTER_CAMP sourceCamp = TowerDefenseEnum.CHARACTER_CAMP.NOONE, HashSet<TowerDefenseItemSheild> hitCellShields = null)
    {
        // The target must sit on exactly cellGrid, which defaults to (0,0) when omitted.
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || !IsInstanceValid(target.instance) || target.gridPos != cellGrid || target.die || target.isDestroy)
            return;

        // A source camp of NOONE turns off the same-camp check, so any camp can be hurt.
        if (sourceCamp != TowerDefenseEnum.CHARACTER_CAMP.NOONE && target.camp == sourceCamp)
            return;

        // If a shield set is supplied, the tracking variant is used instead, with the same other
        // arguments.
        if (hitCellShields == null)
            TowerDefenseCharacterEventHurt.Run(pos, target, num, 67, false);
        else
            TowerDefenseCharacterEventHurt.RunTrackingCellShield(pos, target, num, 67, false, hitCellShields);
    }
}
