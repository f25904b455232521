/*
 * Godot tool script for a rolling bowling plant, active only in game and outside the editor. Its
 * hit handler is attached to the bowling component's event on ready and detached on exit, and
 * hypnosis flips the roll direction. Each hit knocks back non-boss zombies, then deals map-scaled
 * damage.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantNutStarRollout : TowerDefensePlantBowlingBase
{

	#region 入池回调与节点绑定

	public override void _Ready()
	{
		base._Ready();

		//编辑器模式不进行绑定
		if (!Engine.IsEditorHint() && inGame)
		{
			BindBattlefieldAbilities();
		}
	}

	protected override void BindBattlefieldAbilities()
	{
		if (bowlingComponent is not null
			&& !bowlingComponent.IsReleased)
		{
			// Paired with the unsubscribe in _ExitTree, so the handler does not remain attached
			// after the node leaves the tree.
			bowlingComponent.OnBowling += HitTarget;
		}
	}

	public override void _ExitTree()
	{
		if (bowlingComponent is not null
			&& !bowlingComponent.IsReleased)
		{
			bowlingComponent.OnBowling -= HitTarget;
		}

		base._ExitTree();
	}
	#endregion

	#region 攻击逻辑

	protected internal override void OnHypnosisStateChanged()
	{
		base.OnHypnosisStateChanged();

		if (moveComponent is not null
			&& !moveComponent.IsReleased)
		{
			//催眠后反向滚动
			moveComponent.moveScale = instance.hypnoses ? -1 : 1;
		}
	}
	
	private void HitTarget(TowerDefenseCharacter target)
	{
		// 已死亡、已销毁、免疫效果或无敌的目标不受伤害
		if (target.IsDie()
			|| target.isDestroy
			|| target.IsEffectImmune
			|| target.instance.invincible)
		{
			return;
		}
		if (target is TowerDefenseZombie
			&& !target.IsBossCharacter)
		{
			//如果敌人带有护盾或者体型是【巨大】时，将以一般弹开距离50，否则100。
			bool hasShield = target.HasShield()
				|| target.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.HUGE;
			// The push follows the roll direction: a shielded target hit while hypnotized
			// (moveScale -1) gets -50.
			target.ApplyBowlingImpactDisplacement((hasShield ? 50 : 100) * Mathf.Sign(moveComponent.moveScale), 0.4);
		}

		// 伤害为一次性大额伤害
		target.Hurt(500 * TowerDefenseManager.GetMapOutgoingDamageMultiplier(this), true);
	}
	#endregion
}
