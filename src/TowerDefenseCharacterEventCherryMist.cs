/*
 * Applies a timed Cherry buff to a character, with optional damage, on a direct hit, a per-frame
 * tick or a projectile hit. All three entry points pass the exported settings to Run, which checks
 * the target and orders damage and buff by damageFirst. ApplyCherry either restarts an existing
 * Cherry buff or adds a new one.
 */
using Godot;
using Godot.Collections;

[GlobalClass]
public partial class TowerDefenseCharacterEventCherryMist : TowerDefenseCharacterEventBase
{
	[Export] public double num = 40; // 伤害
	[Export] public int damageFlags = 3;
	[Export] public double cherryTime = 3; // 持续时间
	[Export] public bool refreshTakesLongest = false; // 是否取最长计时
	[Export] public bool damageFirst = false; // 先造成伤害再施加效果

	public override void Execute(Vector2 pos, TowerDefenseCharacter target)
	{
		Run(pos, target, num, null, damageFlags, cherryTime, refreshTakesLongest, damageFirst);
	}

	public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
	{
		// Here num acts as a per-second rate, so 40 over a 0.016 s frame deals 0.64 damage.
		Run(pos, target, num * delta, null, damageFlags, cherryTime, refreshTakesLongest, damageFirst);
	}

	public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
	{
		Run(projectile.GlobalPosition, target, num, projectile, damageFlags, cherryTime, refreshTakesLongest,
			damageFirst);
	}

	public static void Run(Vector2 pos, TowerDefenseCharacter target, double num = 40, TowerDefenseProjectile projectile = null,
		int damageFlags = 3, double cherryTime = 3, bool refreshTakesLongest = false,
		bool damageFirst = false)
	{
		// Without gameplay authority, or for an invalid, effect-immune, dead or destroyed target,
		// neither damage nor buff is applied.
		if (!TowerDefenseManager.HasGameplayAuthority || !GodotObject.IsInstanceValid(target) ||
			target.IsEffectImmune || target.IsDie() || target.isDestroy)
		{
			return;
		}

		// A num of zero or less skips damage, but the buff is still applied.
		if (damageFirst && num > 0)
		{
			TowerDefenseCharacterEventHurt.Run(pos, target, num, damageFlags, true);
		}

		ApplyCherry(target, projectile, cherryTime, refreshTakesLongest);

		if (!damageFirst && num > 0)
		{
			TowerDefenseCharacterEventHurt.Run(pos, target, num, damageFlags, true);
		}
	}

	private static void ApplyCherry(TowerDefenseCharacter target, TowerDefenseProjectile projectile,
		double cherryTime, bool refreshTakesLongest)
	{
		// This flag blocks only the buff; the damage in Run still happens.
		if ((target.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.CHERRY) != 0)
		{
			return;
		}

		if (GodotObject.IsInstanceValid(projectile) && target.ProjectileEffectsBlocked(projectile.damageFlags, projectile.fireMethodFlags))
		{
			return;
		}

		// An existing buff gets the new duration and a reset timer, even when that shortens it.
		if (!refreshTakesLongest && target.BuffGet("Cherry") is TowerDefenseCharacterBuffCherry cherry)
		{
			cherry.time = cherryTime;
			cherry.currentTime = 0;
			return;
		}

		TowerDefenseCharacterEventAddBuff.Run(target,
			new Array<TowerDefenseCharacterBuffConfig> { new TowerDefenseCharacterBuffCherry { time = cherryTime } }, null);
	}
}
