/*
 * Applies cloud-map rules to characters: airborne units run at 1.5x time scale, zombies are never
 * blown away, and a blover effect repeats twice. A squash fall destroys the unit through its
 * DestroyComponent, and PlaySquashFallEffect places the optional exported effect at the given
 * surface point.
 */
using Godot;
using System;
using System.Linq;

public partial class TowerDefenseMapCloud : TowerDefenseMap
{
	[Export] public PackedScene fallEffect;
	[Export] public string fallEffectClip = "";

	public override void PlaySquashFallEffect(TowerDefenseCharacter unit, Vector2 surface)
	{
		var parent = TowerDefenseManager.GetCharacterNode();
		if (!GodotObject.IsInstanceValid(fallEffect) || !GodotObject.IsInstanceValid(parent))
		{
			return;
		}
		var fall_effect = TowerDefenseManager.CreateEffectSpriteOnce(fallEffect, unit.gridPos, fallEffectClip);
		parent.AddChild(fall_effect);
		fall_effect.GlobalPosition = surface;
	}

	private static bool IsAirborne(TowerDefenseCharacter unit)
	{
		// A unit counts as airborne if its instance has mask bit 2 set, or it is a plant whose
		// grid types include AIR. Immune, dead or instance-less units never qualify.
		return unit?.instance is { } instance && !unit.IsEffectImmune && !unit.IsDie() && ((instance.maskFlags & 2) != 0 || unit is TowerDefensePlant plant && unit.config.plantGridType.Contains(TowerDefenseEnum.PLANTGRIDTYPE.AIR));
	}

	public override double GetCharacterTimeScaleMultiplier(TowerDefenseCharacter character)
	{
		return IsAirborne(character) ? 1.5 : 1.0;
	}

	public override bool PreventsBlowAway(TowerDefenseCharacter character)
	{
		return character is TowerDefenseZombie;
	}

	public override int GetBloverRepeatCount(TowerDefensePlant plant)
	{
		return 2;
	}

	public override bool TrySquashFall(TowerDefenseCharacter unit)
	{
		// Returning false means the fall did not apply.
		if (!GodotObject.IsInstanceValid(unit) || unit.IsEffectImmune || unit.IsBossCharacter)
		{
			return false;
		}
		// Without gameplay authority, or if the unit is already destroyed, the call still returns
		// true but destroys nothing.
		if (!TowerDefenseManager.HasGameplayAuthority || unit.isDestroy)
		{
			return true;
		}
		// With Godot's Vector2.Up of (0,-1), the start point sits 6 units above the shadow
		// sprite's logical position.
		var origin = unit.GetLogicalGlobalPosition(unit.shadowSprite) + Vector2.Up * 6f;
		unit.componentManager.GetRuntime<DestroyComponent>().CloudFallDestroy(origin);
		return true;
	}
}
