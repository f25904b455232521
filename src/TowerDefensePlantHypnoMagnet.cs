/*
 * Turns an enemy zombie's bite into hypnosis. If the magnet component holds armor, that armor is
 * spent as a shield source and the plant takes a bite. Without armor, the plant marks itself over
 * and is destroyed. _over and _revision go through both the save dictionary and the network
 * special state. The revision rises on each consumed attack so changes can be detected.
 */
using System;
using Godot;
using Godot.Collections;

[Tool]
[GlobalClass]
public partial class TowerDefensePlantHypnoMagnet : TowerDefensePlant
{
	private MagnetComponent _magnet;

	/// <summary>
	/// Once set, it blocks any further consumption and is kept across save and load.
	/// </summary>
	private bool _over;

	private int _revision;

	public override void _Ready()
	{
		base._Ready();
		if (!Engine.IsEditorHint() && !editorPreviewMode)
		{
			_magnet = componentManager.GetRuntime<MagnetComponent>();
		}
	}

	/// <summary>
	/// Returns the cached magnet unless it has been released. Otherwise it fetches the magnet again
	/// from componentManager, or returns null when the manager is invalid.
	/// </summary>
	private MagnetComponent ResolveMagnet()
	{
		if (_magnet != null && !_magnet.IsReleased)
		{
			return _magnet;
		}
		_magnet = null;
		if (GodotObject.IsInstanceValid(componentManager))
		{
			_magnet = componentManager.GetRuntime<MagnetComponent>();
		}
		return _magnet;
	}

	/// <summary>
	/// Returns true when the attack is taken over here, so the caller does not apply it as normal
	/// damage.
	/// </summary>
	public override bool TryConsumeAttack(TowerDefenseCharacter character, string type, double num)
	{
		// Only a positive Eat by a live, enemy, non-boss zombie without immunities or the HYPNOSES
		// buff flag is consumed, and only on the authority side.
		if (!TowerDefenseManager.HasGameplayAuthority || _over || IsDie() || instance.sleep || type != "Eat" || num <= 0.0 || !(character is TowerDefenseZombie) || !GodotObject.IsInstanceValid(character) || character.IsDie() || character.camp == camp || character.IsHardControlImmune || character.IsEffectImmune || character.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS || (character.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.HYPNOSES) != 0)
		{
			return false;
		}
		MagnetComponent magnet = ResolveMagnet();
		bool hasLiveArmor = magnet != null && !magnet.IsReleased && GodotObject.IsInstanceValid(magnet.breakDownArmor);
		double shieldAmount = 0.0;
		if (hasLiveArmor)
		{
			TowerDefenseArmorInstance armor = magnet.breakDownArmor;
			// 正在破损消失的护甲掩体及其临时剩余生命值会转化为磁铁护盾。
			shieldAmount = (armor.armorMethodFlags & 64) != 0 ? Mathf.Max(0.0, armor.hitPoints) : 200.0;
			// The bite lands before BreakDownOver, while the armor still counts as live.
			ApplyDigestBiteHurt(50.0);
			magnet.BreakDownOver();
		}
		TowerDefenseCharacterEventHypnoses.Run(character, -1.0);
		// The earlier check required a different camp, so this holds only if the hypnosis event
		// moved the zombie into this plant's camp. A zero shield skips it.
		if (character.camp == camp && shieldAmount > 0.0)
		{
			TowerDefenseCharacterEventMagnetShield.Run(GetLogicalGlobalPosition(), character, shieldAmount);
		}
		_revision++;
		if (!hasLiveArmor)
		{
			// This is set before Destroy so that any later call returns false at once.
			_over = true;
			Destroy();
		}
		return true;
	}

	private void ApplyDigestBiteHurt(double num)
	{
		// 磁铁消化是魅惑僵尸对护甲/本体的一次真实取食；吸收和无敌不能免掉这次咬断。
		double previousHp = instance.hitpoints;
		instance.SkipInvincibleDealHurt(num, true);
		// If the hurt was absorbed or left hit points unchanged, hurt is emitted and hit points
		// are lowered directly. For example, 120 HP becomes 70, and 30 becomes 0.
		if (previousHp > 0.0 && instance.hitpoints >= previousHp)
		{
			EmitBodyHurt(num);
			instance.hitpoints = Math.Max(0.0, previousHp - num);
		}
		if (showHealthComponent?.IsReleased == false)
		{
			showHealthComponent.MarkDirty();
		}
		White(0.5, 0.0, 0.2);
		var sound = AudioManager.Instance;
		if (GodotObject.IsInstanceValid(sound))
		{
			sound.AudioPlay("SplatNormal");
		}
	}

	public override Dictionary ExportVariantSave()
	{
		return new Dictionary
		{
			["over"] = _over,
			["revision"] = _revision
		};
	}

	public override void ImportVariantSave(Dictionary data)
	{
		// Missing keys fall back to not over and revision 0.
		_over = data.GetValueOrDefault("over", false).AsBool();
		_revision = data.GetValueOrDefault("revision", 0).AsInt32();
	}

	public override Dictionary ExportNetworkSpecialState()
	{
		// Network sync reuses the save dictionary, so both carry the same fields.
		return ExportVariantSave();
	}

	public override void ImportNetworkSpecialState(Dictionary data)
	{
		ImportVariantSave(data);
	}

	public override int GetNetworkSpecialStateRevision()
	{
		return _revision;
	}
}
