/*
 * Replaces a freshly placed plant with one of three forms, picked at random. It plants the new
 * form on the same grid position and wakes it. It then destroys itself with deathrattles
 * suppressed, publishes the spawn together with a state dictionary, and plays a one-shot mutation
 * sprite where it stood. The effect scene is loaded only once and kept in a static field shared by
 * every instance.
 */
using Godot;
[Tool]
public partial class TowerDefensePlantPowerShroom: TowerDefensePlant
{
	private static readonly string[] Forms = ["PlantPuffShroomPower", "PlantFumeShroomPower", "PlantBraveShroom"];
	internal const string FormSpawnKey = "power_shroom_form";
	internal const string MutationEffectSpawnKey = "power_shroom_mutation_effect";
	private static PackedScene _mutationEffect;

	internal void TransformOnPlacement()
	{
		// The swap happens only with gameplay authority, on a live in-game plant that is still
		// listed in a valid cell; if any check fails, the plant stays as it is.
		if (!TowerDefenseManager.HasGameplayAuthority || editorPreviewMode || IsProgressRestoreInFlight ||
			!inGame || isShow || !CanBeTransformed || die || nearDie || isDestroy ||
			isShovel || instance.die || instance.hitpoints <= 0 || !GodotObject.IsInstanceValid(cell) ||
			!cell.characterList.Contains(this))
		{
			return;
		}

		// RandRange includes both ends, so with three forms each index from 0 to 2 can be drawn.
		string replacement = Forms[GD.RandRange(0, Forms.Length - 1)];
		TowerDefensePacketConfig packet = TowerDefensePlantPresentBox.CreateReplacementPacket(replacement,
			IsHypnotizedForSpawn);
		if (!GodotObject.IsInstanceValid(packet))
		{
			return;
		}

		TowerDefenseCharacter replacementPlant = packet.Plant(gridPos, false, true,
			EconomyOwnerAccountId, true);
		if (!GodotObject.IsInstanceValid(replacementPlant))
		{
			return;
		}

		InheritSandboxTeam(replacementPlant);
		replacementPlant.WakeUp();
		// This flag is set before Destroy(true) so that the destroy call already sees it.
		suppressDeathrattles = true;
		Destroy(true);

		Godot.Collections.Dictionary spawnState = new()
		{
			[MutationEffectSpawnKey] = true,
			["wake_up"] = true,
			["plant_no_limit"] = true,
			["plant_play_audio"] = false,
			["plant_skip_placement_check"] = true,
		};
		TowerDefenseManager.PublishSpawnedCharacter(replacement, replacementPlant, false, 0, false, "", spawnState);
		// The effect uses this plant's grid and logical position, which are still readable after
		// Destroy.
		PlayMutationEffect(this);
	}

	internal static void PlayMutationEffect(TowerDefenseCharacter plant)
	{
		Node2D parentNode = TowerDefenseManager.GetCharacterNode();
		if (!GodotObject.IsInstanceValid(parentNode))
		{
			return;
		}

		// The scene is loaded on the first call and then reused from the static field.
		_mutationEffect ??= GD.Load<PackedScene>("uid://pedia68gtoox");
		if (!GodotObject.IsInstanceValid(_mutationEffect))
		{
			return;
		}

		TowerDefenseEffectSpriteOnce effect = TowerDefenseManager.CreateEffectSpriteOnce(_mutationEffect, plant.gridPos,
			"Skill");
		effect.sprite.timeScale = 1.6;
		// Subtracting z lifts the effect by the plant's height, and ToLocal converts the global
		// point into the character node's space.
		effect.Position = parentNode.ToLocal(plant.GetLogicalGlobalPosition() - new Vector2(0, (float)plant.z));
		parentNode.AddChild(effect);
	}
}
