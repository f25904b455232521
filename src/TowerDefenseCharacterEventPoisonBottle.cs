/*
 * Heals a plant or zombie by up to num, capped at its missing hitpoints, and gives it a haste
 * buff. Each instance override passes to the static Run. Run does nothing without gameplay
 * authority or when CanReceiveSupply rejects the target.
 */
using Godot;
using System;

[GlobalClass]
public partial class TowerDefenseCharacterEventPoisonBottle : TowerDefenseCharacterEventBase
{
    [Export]
    public double num = 500;
    
    
    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        TowerDefenseCharacterEventPoisonBottle.Run(pos, target, num);
    }
    
    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        // Here num acts as a per-second rate: with num 500 and delta 0.016, each frame heals up to
        // 8.
        TowerDefenseCharacterEventPoisonBottle.Run(pos, target, num * delta);
    }
    
    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        TowerDefenseCharacterEventPoisonBottle.Run(projectile.GlobalPosition, target, num);
    }
    
    public static void Run(Vector2 pos, TowerDefenseCharacter target, double num = 500, TowerDefenseEnum.CHARACTER_CAMP sourceCamp = TowerDefenseEnum.CHARACTER_CAMP.NOONE)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanReceiveSupply(target))
        {
            return;
        }
        // NOONE disables the camp filter; any other camp limits the effect to targets of that
        // camp.
        if (sourceCamp != TowerDefenseEnum.CHARACTER_CAMP.NOONE && target.camp != sourceCamp)
        {
            return;
        }
        // With hitpointsSave 1000, hitpoints 800 and num 500, heals min(500, 200) = 200; hitpoints
        // above hitpointsSave clamp to 0.
        target.Health(Math.Min(num, Math.Max(0, target.instance.hitpointsSave - target.instance.hitpoints)));
        target.BuffAdd(new TowerDefenseCharacterBuffPoisonBottleHaste());
    }

    internal static bool CanReceiveSupply(TowerDefenseCharacter target)
    {
        // Bowling plants and effect-immune, dying, destroyed or queued-for-deletion targets are
        // rejected.
        return GodotObject.IsInstanceValid(target) && GodotObject.IsInstanceValid(target.instance) && (target is TowerDefensePlant or TowerDefenseZombie)
            && target is not TowerDefensePlantBowlingBase
            && !target.IsEffectImmune && !target.die && !target.nearDie && !target.isDestroy && !target.IsQueuedForDeletion();
    }
}
