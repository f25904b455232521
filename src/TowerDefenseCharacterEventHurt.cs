using Godot;

/// <summary>Plain damage to the character reached.</summary>
[GlobalClass, Tool]
public partial class TowerDefenseCharacterEventHurt : TowerDefenseCharacterEventBase
{
    [Export] public double num = 20;
    // PROJECTILE_DAMAGE_FLAG bits: HITSHIELD | HITBODY by default.
    [Export] public int damageFlags = 3;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target) => Run(pos, target, num, damageFlags, true);

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta) => Run(pos, target, num * delta, damageFlags, false);

    /// <summary>
    /// Hurts the target on the host: a DIRECT_BODY hit skips the armour, a SUPPRESS_DEATHRATTLES
    /// hit kills without death effects.
    /// </summary>
    public static void Run(Vector2 pos, TowerDefenseCharacter target, double num, int damageFlags, bool playAudio)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !IsInstanceValid(target) || target.IsDie() || target.isDestroy || num <= 0)
            return;
        if ((damageFlags & DamageFlags.SUPPRESS_DEATHRATTLES) != 0)
            target.suppressDeathrattles = true;
        target.Hurt(num, playAudio, default, (damageFlags & DamageFlags.IGNORE_SHIELD) == 0);
    }
}
