/*
 * Rebuilds a saved bullet from its Godot dictionary record into a BulletData, and supplies the
 * skinned projectile configs that record points to. TryImportBulletSave first resolves the config
 * through BuildTemplateConfig, then takes the render and behaviour setup from the prepared
 * projectile change for that config before it copies the saved flight state field by field.
 * Characters come back by node name through FindSavedCharacter. The skinned configs live in a
 * static cache shared by every field.
 */
using System;
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;
using Godot.Collections;

public partial class BulletField : Node2D
{
	/// <summary>
	/// Keyed by (projectile name, skin name); each value is a duplicate of the base config with
	/// only skinName changed.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<(string, string), TowerDefenseProjectileConfig> _skinTemplateConfigs = new();

	/// <summary>
	/// The named projectile config dressed in another skin. Skinned copies are kept, so every
	/// caller gets the same config and the per-config caches stay warm.
	/// </summary>
	public static TowerDefenseProjectileConfig BuildTemplateConfig(string projectileName, string skinName)
	{
		TowerDefenseProjectileConfig baseConfig = TowerDefenseManager.GetProjectileConfig(projectileName);
		// A null base config gives null. An empty skin, or one equal to the base's own skin, gives
		// the base config itself, so a save holding skinName "" loads the unskinned config.
		if (baseConfig == null || string.IsNullOrEmpty(skinName) || baseConfig.skinName.ToString() == skinName) return baseConfig;
		// A cached copy that has been freed fails IsInstanceValid and falls through, so a fresh
		// duplicate replaces it under the same key.
		if (_skinTemplateConfigs.TryGetValue((projectileName, skinName), out var cached) && GodotObject.IsInstanceValid(cached)) return cached;
		var skinned = (TowerDefenseProjectileConfig)baseConfig.Duplicate();
		skinned.skinName = skinName;
		_skinTemplateConfigs[(projectileName, skinName)] = skinned;
		return skinned;
	}

	private static TowerDefenseCharacter FindSavedCharacter(string name)
	{
		// An empty name or a freed character node gives null. Otherwise GetNodeOrNull returns null
		// when no node answers to that name, so a bullet whose firer or target is gone loads with
		// that reference cleared.
		Node2D characterNode = TowerDefenseManager.GetCharacterNode();
		return string.IsNullOrEmpty(name) || !GodotObject.IsInstanceValid(characterNode)
			? null
			: characterNode.GetNodeOrNull<TowerDefenseCharacter>(name);
	}

	/// <summary>
	/// Rebuilds a bullet from ExportBulletSave's record. Characters are found again by node name;
	/// the render and behaviour setup comes from the config, as for a fresh shot. False when the
	/// config is gone or can no longer be drawn.
	/// </summary>
	private bool TryImportBulletSave(Dictionary save, TowerDefenseLevelSaveConfigCSharp owner, out BulletData b)
	{
		b = default;
		// Every read goes through this helper, so a key missing from the record yields a default
		// Variant rather than an exception.
		Variant V(string key) => save.GetValueOrDefault(key, default(Variant));
		TowerDefenseProjectileConfig config = BuildTemplateConfig(V("configName").AsString(), V("skinName").AsString());
		if (config == null) return false;
		// Render mode, behaviour program and animation values come from the config's prepared
		// change and not from the save. A config that can no longer be prepared rejects the
		// bullet.
		PreparedProjectileChange prepared = GetOrCreatePreparedProjectileChange(config);
		if (!prepared.IsValid) return false;

		b.config = config;
		b.renderMode = prepared.RenderMode;
		b.behaviorProgramId = prepared.BehaviorProgramId;
		b.animDefId = prepared.AnimationDefinitionId;
		b.animOffset = prepared.AnimationOffset;
		b.animFrameMax = prepared.AnimationFrameMax;
		b.animFrameRate = prepared.AnimationFrameRate;
		// Animated bullets were saved with their visible frame, which is turned back into a phase.
		float savedFrame = V("animElapsedTimer").AsSingle();
		// Static bullets keep the saved value unchanged.
		b.animElapsedTimer = b.renderMode == BulletRenderMode.ANIMATED_MESH
			? GetAnimatedMeshPhaseFromFrame(savedFrame, b.animFrameMax, b.animFrameRate)
			: savedFrame;

		b.pos = V("pos").AsVector2();
		b.vel = V("vel").AsVector2();
		b.speed = V("speed").AsSingle();
		b.gridY = V("gridY").AsInt32();
		b.gridPos = V("gridPos").AsVector2I();
		b.camp = (TowerDefenseEnum.CHARACTER_CAMP)V("camp").AsInt32();
		b.collisionFlags = V("collisionFlags").AsInt32();
		b.projectileHeight = (TowerDefenseEnum.CHARACTER_HEIGHT)V("projectileHeight").AsInt32();
		b.checkHeight = V("checkHeight").AsBool();
		b.damage = V("damage").AsDouble();
		b.damageFlags = V("damageFlags").AsInt32();
		b.fireCharacter = FindSavedCharacter(V("fireCharacterName").AsString());
		b.fireLength = V("fireLength").AsSingle();
		b.savePos = V("savePos").AsVector2();
		b.checkDistance = V("checkDistance").AsSingle();
		b.rect = new Rect2(V("rectPosition").AsVector2(), V("rectSize").AsVector2());
		b.fireDirX = V("fireDirX").AsSingle();
		b.rotateScale = V("rotateScale").AsSingle();
		b.rotateFollowVelocity = V("rotateFollowVelocity").AsBool();
		b.rotation = V("rotation").AsSingle();
		SetSpriteRotation(ref b, V("spriteRotation").AsSingle());
		b.itemLayer = V("itemLayer").AsInt32();
		b.flipX = V("flipX").AsBool();
		b.hitBoxScale = V("hitBoxScale").AsVector2();
		b.extId = V("extId").AsInt32();
		b.trackOpen = V("trackOpen").AsBool();
		b.randFreshIndex = V("randFreshIndex").AsInt32();
		b.z = V("z").AsDouble();
		b.ySpeed = V("ySpeed").AsDouble();
		b.groundHeight = V("groundHeight").AsDouble();
		b.height = V("height").AsDouble();
		b.useGravity = V("useGravity").AsBool();
		b.gravityScale = V("gravityScale").AsDouble();
		b.gravity = V("gravity").AsDouble();
		b.useFall = V("useFall").AsBool();
		b.catapultOpen = V("catapultOpen").AsBool();
		b.lockGridY = V("lockGridY").AsBool();
		b.catapultTimer = V("catapultTimer").AsDouble();
		b.catapultTime = V("catapultTime").AsDouble();
		b.catapultTargetPos = V("catapultTargetPos").AsVector2();
		b.catapultSkyDrop = V("catapultSkyDrop").AsBool();
		b.catapultSkyDropPhase = (CatapultSkyDropPhase)V("catapultSkyDropPhase").AsInt32();
		b.catapultSkyDropLaunchPos = V("catapultSkyDropLaunchPos").AsVector2();
		b.catapultSkyDropLaunchZ = V("catapultSkyDropLaunchZ").AsDouble();
		b.catapultSkyDropAscentEndZ = V("catapultSkyDropAscentEndZ").AsDouble();
		b.catapultSkyDropAscentElapsed = V("catapultSkyDropAscentElapsed").AsDouble();
		b.catapultSkyDropAscentDuration = V("catapultSkyDropAscentDuration").AsDouble();
		b.catapultSkyDropAscentHorizontalOffset = V("catapultSkyDropAscentHorizontalOffset").AsSingle();
		b.catapultSkyDropWaitRemaining = V("catapultSkyDropWaitRemaining").AsDouble();
		b.catapultSkyDropOffscreenWaitSeconds = V("catapultSkyDropOffscreenWaitSeconds").AsDouble();
		b.catapultSkyDropVisualRadius = V("catapultSkyDropVisualRadius").AsSingle();
		b.isGround = V("isGround").AsBool();
		b.blocked = V("blocked").AsBool();
		b.target = FindSavedCharacter(V("targetName").AsString());
		string[] trackHitNames = V("trackHitNames").AsStringArray();
		// An empty saved list becomes null, not an empty set.
		b.trackHitNames = trackHitNames.Length > 0 ? new HashSet<string>(trackHitNames) : null;
		b.magneticTarget = FindSavedCharacter(V("magneticTargetName").AsString());
		b.trackSearchInterval = V("trackSearchInterval").AsInt32();
		b.trackNoTargetInterval = V("trackNoTargetInterval").AsInt32();
		b.penetrateNum = V("penetrateNum").AsInt32();
		b.hitOver = V("hitOver").AsBool();
		b.checkAll = V("checkAll").AsBool();
		b.collisionEnabled = V("collisionEnabled").AsBool();
		b.suppressGameplay = V("suppressGameplay").AsBool();
		b.portalReleased = V("portalReleased").AsBool();
		b.fireMethodFlags = V("fireMethodFlags").AsInt32();
		b.landOverSubscribed = V("landOverSubscribed").AsBool();
		// The id is stored as a string and parsed back. A missing or unparsable value leaves it 0,
		// as ulong.TryParse sets its result to zero on failure.
		ulong.TryParse(V("spawnSourceInstanceId").AsString(), out b.spawnSourceInstanceId);
		b.lifecycleSubscribed = V("lifecycleSubscribed").AsBool();
		b.lifecycleTerminalEmitted = V("lifecycleTerminalEmitted").AsBool();
		b.lifecycleOwnerSequence = V("lifecycleOwnerSequence").AsInt32();
		// Unlike the other fields, a missing slot defaults to -1 instead of 0.
		b.lifecycleSlot = save.GetValueOrDefault("lifecycleSlot", -1).AsInt32();
		b.yOffset = V("yOffset").AsSingle();
		b.yOffsetTarget = V("yOffsetTarget").AsSingle();
		b.yOffsetTimer = V("yOffsetTimer").AsSingle();
		b.yOffsetDuration = V("yOffsetDuration").AsSingle();
		b.spawnTweenStartPos = V("spawnTweenStartPos").AsVector2();
		b.spawnTweenOffset = V("spawnTweenOffset").AsVector2();
		b.spawnTweenDuration = V("spawnTweenDuration").AsSingle();
		b.spawnTweenTimer = V("spawnTweenTimer").AsSingle();
		b.spawnTweenEase = (Tween.EaseType)V("spawnTweenEase").AsInt32();
		b.spawnTweenTrans = (Tween.TransitionType)V("spawnTweenTrans").AsInt32();
		b.externalControlled = V("externalControlled").AsBool();
		// These two are not saved: the atlas entry index is reset to -1 and the absorb scale to 1
		// on every import.
		b.staticAtlasEntryIndex = -1;
		b.absorbScale = 1f;

		// Attribution is rebuilt only when the record holds a dictionary and both sessionId and
		// instanceId parse as Guids. Otherwise b.attribution keeps its default.
		if (V("attribution").VariantType == Variant.Type.Dictionary)
		{
			Dictionary source = V("attribution").AsGodotDictionary();
			if (Guid.TryParse(source.GetValueOrDefault("sessionId", "").AsString(), out Guid sessionId)
				&& Guid.TryParse(source.GetValueOrDefault("instanceId", "").AsString(), out Guid instanceId))
			{
				b.attribution = new ValriLioProjectileSource(
					source.GetValueOrDefault("modId", "").AsString(), sessionId,
					source.GetValueOrDefault("instanceKey", "").AsString(), instanceId);
			}
		}
		return true;
	}
}
