/*
 * Gives a target fresh runtime copies of each configured buff, from a direct hit or a projectile.
 * Only the gameplay authority applies them.
 */
using Godot;
using Godot.Collections;

/// <summary>Puts copies of its buffs on the character reached.</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventAddBuff : TowerDefenseCharacterEventBase
{
    [Export] public Array<TowerDefenseCharacterBuffConfig> buffList = new();

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(target, buffList, null);

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target) => Run(target, buffList, projectile);

    /// <summary>Armour that blocks projectile effects keeps a projectile's buffs off.</summary>
    public static void Run(TowerDefenseCharacter target, Array<TowerDefenseCharacterBuffConfig> buffs, TowerDefenseProjectile projectile)
    {
        // Dead, destroyed or buff-less targets and a null list get nothing.
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.buff == null || target.IsDie() || target.isDestroy || buffs == null)
            return;
        // A projectile's buffs are dropped when the target's armour blocks that projectile's
        // damage or fire flags.
        if (IsInstanceValid(projectile) && target.ProjectileEffectsBlocked(projectile.damageFlags, projectile.fireMethodFlags))
            return;
        foreach (var buff in buffs)
        {
            // Each target gets its own instance, so the template in buffList never holds a
            // character or a running timer.
            if (buff != null)
                target.buff.AddBuff(buff.CreateRuntimeInstance());
        }
    }
}
