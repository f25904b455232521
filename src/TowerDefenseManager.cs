/*
 * Gives the battle code one entry point for target queries, bungee spawning, sprite and scene
 * lookup, coins, map refresh, death records and one-shot effects. Target and line queries go
 * straight to `targetSystem` and `characterRegistry`, which `_Ready` creates, so nothing here can
 * answer before the node is ready. A bungee spawn passes a set of gates (spawn source, host role,
 * wave operation, battle context, plant footprint). It then opens pending battle and wave
 * operations and builds a bungee node that carries their ids; if building throws, those operations
 * are completed again. Coin calls pass through to the `CoinBank` found in `_Ready`, and destroyed
 * zombies are appended to the static `DeathHistory` through the event-bus subscription.
 */
using System;
using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;
using static GeneralEnum;
using System.Linq;
using DALVEVAN.ModEditor.ModSystem;
using ZLogger;

/// <summary>
/// 防御塔管理器
/// </summary>
public partial class TowerDefenseManager : Node2D
{
	/*
	 *  获取碰撞节点
	 */
	public List<TowerDefenseCharacter> GetOverlappingCharactersFromRect(Rect2 checkRect, bool checkLine = false, int line = 0) =>
		GetCharactersIntersectingRect(checkRect, checkLine, line);

	/// <summary>
	/// 获取附近目标
	/// </summary>
	public TowerDefenseCharacter GetCharacterTargetNearestFromRect(TowerDefenseCharacter character, Rect2 checkRect, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.DEFAULT, bool fliterGravestone = false) =>
		targetSystem.GetCharacterTargetNearestFromRect(character, checkRect, method, fliterGravestone);
	/// <summary>
	/// 获取区域内的目标, 限制不同阵营目标
	/// </summary>
	public List<TowerDefenseCharacter> GetCharacterTargetFromRect(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine = false, bool fliterGraveStone = true, bool fliterVase = true) =>
		targetSystem.GetCharacterTargetFromRect(character, checkRect, checkLine, fliterGraveStone, fliterVase);
	/// <summary>
	/// Passes every argument unchanged to the target system's list variant of the rectangle query.
	/// </summary>
	public List<TowerDefenseCharacter> GetCharacterTargetFromRectList(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine = false, bool fliterGraveStone = true, bool fliterVase = true) =>
		targetSystem.GetCharacterTargetFromRectList(character, checkRect, checkLine, fliterGraveStone, fliterVase);
	public bool GetCharacterHasTargetFromRect(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine = false, bool fliterGraveStone = true, bool fliterVase = true) =>
		targetSystem.GetCharacterHasTargetFromRect(character, checkRect, checkLine, fliterGraveStone, fliterVase);
	/// <summary>
	/// 获取区域内的目标, 限制不同阵营目标
	/// </summary>
	public List<TowerDefenseCharacter> GetCharacterTargetFromArray(TowerDefenseCharacter character, List<TowerDefenseCharacter> array, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetCharacterTargetFromArray(character, array, checkLine, fliterGraveStone);
	public List<TowerDefenseCharacter> GetCharacterTargetFromArrayWithCollisionFlags(TowerDefenseCharacter character, int collisionFlags, List<TowerDefenseCharacter> array, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetCharacterTargetFromArrayWithCollisionFlags(character, collisionFlags, array, checkLine, fliterGraveStone);
	/// <summary>
	/// 获取区域内的目标, 限制不同阵营目标
	/// </summary>
	public List<TowerDefenseCharacter> GetCharacterTargetFromArea(TowerDefenseCharacter character, AabbArea2D checkArea, bool checkLine = false, bool fliterGraveStone = true, bool fliterVase = true) =>
		targetSystem.GetCharacterTargetFromArea(character, checkArea, checkLine, fliterGraveStone, fliterVase);
	public List<TowerDefenseCharacter> GetCharacterTargetFromAreaList(TowerDefenseCharacter character, AabbArea2D checkArea, bool checkLine = false, bool fliterGraveStone = true, bool fliterVase = true) =>
		targetSystem.GetCharacterTargetFromAreaList(character, checkArea, checkLine, fliterGraveStone, fliterVase);
	/// <summary>
	/// Passes the track check to the target system with the caller's collision flag, gargantuar
	/// permission and right ground edge.
	/// </summary>
	public bool HasTrackTarget(TowerDefenseCharacter parent, int collectionFlag, bool canTargetGargantuar, float groundRight) =>
		targetSystem.HasTrackTarget(parent, collectionFlag, canTargetGargantuar, groundRight);
	/// <summary>
	/// 获取区域内的最近目标, 限制不同阵营目标
	/// </summary>
	public TowerDefenseCharacter GetCharacterTargetNearestFromArea(TowerDefenseCharacter character, AabbArea2D checkArea, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.DEFAULT, bool fliterGravestone = false) =>
		targetSystem.GetCharacterTargetNearestFromArea(character, checkArea, method, fliterGravestone);
	/// <summary>
	/// 获取某一行的所有角色
	/// </summary>
	public Godot.Collections.Array GetCharactersForLine(int line) => characterRegistry.GetCharactersForLine(line);

	public bool GetProjectileHasTarget(TowerDefenseProjectile projectile, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileHasTarget(projectile, checkLine, fliterGraveStone);
	public bool GetProjectileHasTargetFromArray(TowerDefenseProjectile projectile, List<TowerDefenseCharacter> array, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileHasTargetFromArray(projectile, array, checkLine, fliterGraveStone);
	public bool GetProjectileHasTargetFromArea(TowerDefenseProjectile projectile, AabbArea2D checkArea, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileHasTargetFromArea(projectile, checkArea, checkLine, fliterGraveStone);
	public TowerDefenseCharacter GetProjectileTargetNearest(TowerDefenseProjectile projectile, int collisionFlags = -1, bool fliterGravestone = true) =>
		targetSystem.GetProjectileTargetNearest(projectile, collisionFlags, fliterGravestone);
	/// <summary>
	/// Uses the same target-system overload as the physics-frame variant below, with
	/// `ulong.MaxValue` in the frame slot.
	/// </summary>
	public TowerDefenseCharacter GetProjectileTargetNearest(Vector2 pos, Vector2I gridPos, int collisionFlags, CHARACTER_CAMP camp, double speed, bool fliterGravestone = true, bool deprioritizeDisabledTargets = false) =>
		targetSystem.GetProjectileTargetNearest(pos, gridPos, collisionFlags, camp, speed, fliterGravestone, ulong.MaxValue, deprioritizeDisabledTargets);
	/// <summary>
	/// Differs from the overload above only in forwarding the caller's physics frame instead of
	/// `ulong.MaxValue`.
	/// </summary>
	public TowerDefenseCharacter GetProjectileTargetNearestForPhysicsFrame(Vector2 pos, Vector2I gridPos, int collisionFlags, CHARACTER_CAMP camp, double speed, ulong physicsFrame, bool fliterGravestone = true, bool deprioritizeDisabledTargets = false) =>
		targetSystem.GetProjectileTargetNearest(pos, gridPos, collisionFlags, camp, speed, fliterGravestone, physicsFrame, deprioritizeDisabledTargets);
	public List<TowerDefenseCharacter> GetProjectileTargetNear(TowerDefenseProjectile projectile, int collisionFlags = -1, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.DEFAULT, bool checkLine = false, bool fliterGravestone = false) =>
		targetSystem.GetProjectileTargetNear(projectile, collisionFlags, method, checkLine, fliterGravestone);
	public List<TowerDefenseCharacter> GetProjectileTargetNearProjectile(TowerDefenseProjectile projectile, int collisionFlags = -1, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.DEFAULT, bool checkLine = false, bool fliterGravestone = true) =>
		targetSystem.GetProjectileTargetNearProjectile(projectile, collisionFlags, method, checkLine, fliterGravestone);
	public List<TowerDefenseCharacter> GetProjectileTarget(TowerDefenseProjectile projectile, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileTarget(projectile, checkLine, fliterGraveStone);
	public List<TowerDefenseCharacter> GetProjectileTargetList(TowerDefenseProjectile projectile, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileTargetList(projectile, checkLine, fliterGraveStone);
	public List<TowerDefenseCharacter> GetProjectileTargetFromArray(TowerDefenseProjectile projectile, List<TowerDefenseCharacter> array, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileTargetFromArray(projectile, array, checkLine, fliterGraveStone);
	public List<TowerDefenseCharacter> GetProjectileTargetFromArea(TowerDefenseProjectile projectile, AabbArea2D checkArea, bool checkLine = false, bool fliterGraveStone = true) =>
		targetSystem.GetProjectileTargetFromArea(projectile, checkArea, checkLine, fliterGraveStone);
	public TowerDefenseCharacter GetProjectileTargetNearestProjectile(TowerDefenseProjectile projectile, int collisionFlags = -1, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.DEFAULT, bool fliterGravestone = true) =>
		targetSystem.GetProjectileTargetNearestProjectile(projectile, collisionFlags, method, fliterGravestone);
	public TowerDefenseCharacter GetProjectileInitialTrackTarget(Vector2 projectilePos, int collisionFlags, CHARACTER_CAMP camp, TARGET_NEAR_METHOD method = TARGET_NEAR_METHOD.POSITION, bool fliterGravestone = true) =>
		targetSystem.GetProjectileInitialTrackTarget(projectilePos, collisionFlags, camp, method, fliterGravestone);

	/// <summary>
	/// 蹦极召唤场景。
	/// </summary>
	private static PackedScene TOWER_DEFENSE_ZOMBIE_BUNGI_SPAWN =>
		_towerDefenseZombieBungiSpawn ??= GD.Load<PackedScene>("res://Asset/Anime/Character/Zombie/Chapter5/Bungi/Scene/TowerDefenseZombieBungiSpawn.tscn");

	/// <summary>
	/// 在指定格子通过蹦极召唤角色
	/// </summary>
	/// <param name="packetName">被召唤的角色名称</param>
	/// <param name="gridPos">目标格子</param>
	public TowerDefenseZombie BungiSpawn(
		string packetName,
		Vector2I gridPos,
		TowerDefenseCharacterOverride override_ = null,
		bool hypnoses = false,
		int waveOperationId = -1,
		bool skipPlacementCheck = false,
		TowerDefenseCharacter spawnSource = null)
	{
		// Leaves `payloadCamp` null, so the payload's side is decided by the `hypnoses` flag
		// rather than by an explicit camp.
		return BungiSpawnCore(
			packetName, gridPos, override_, hypnoses, waveOperationId, skipPlacementCheck, spawnSource,
			payloadCamp: null);
	}

	/// <summary>
	/// 以指定阵营通过蹦极召唤角色。
	/// </summary>
	internal TowerDefenseZombie BungiSpawnForCamp(
		string packetName,
		Vector2I gridPos,
		CHARACTER_CAMP camp)
	{
		// Uses fixed defaults: no override, no hypnosis, and no spawn source, with the placement
		// check kept. A wave operation id of -1 makes `IsBungiWaveOperationCurrent` accept the
		// call without a wave feature.
		return BungiSpawnCore(
			packetName, gridPos, null, false, -1, false, null,
			payloadCamp: camp);
	}

	private TowerDefenseZombie BungiSpawnCore(
		string packetName,
		Vector2I gridPos,
		TowerDefenseCharacterOverride override_,
		bool hypnoses,
		int waveOperationId,
		bool skipPlacementCheck,
		TowerDefenseCharacter spawnSource,
		CHARACTER_CAMP? payloadCamp = null)
	{
		// The source checks apply only when a live spawn source is given; a null or freed source
		// skips straight to the host check.
		if (IsInstanceValid(spawnSource))
		{
			// Refuses the spawn when the source has left the planting area, or when the target
			// cell's plant position lies outside the exit bounds.
			if (!spawnSource.IsInsidePlantingArea
			    || TowerDefenseCharacter.IsOutsideExitBounds(GetMapCellPlantPos(gridPos)))
			{
				return null;
			}
		}

		// In multiplayer only the host creates the bungee node; clients get null here.
		if (Global.Instance.isMultiplayerMode && !MultiPlayerManager.Instance.isHost) return null;

		TowerDefenseBattleFeatureWave waveFeature = TowerDefenseBattleFeatureWave.Instance;
		// A wave operation that is no longer current (for example, one from a previous wave)
		// cancels the spawn before any operation is opened.
		if (!IsBungiWaveOperationCurrent(waveOperationId, waveFeature))
		{
			return null;
		}

		// Fails without a live battle control and character node, or while the level is creating
		// its award.
		if (!TryGetBungiSpawnContext(out TowerDefenseControlNew battleControl, out Node characterNode))
		{
			return null;
		}

		// A packet whose character config is not a plant config, or that has no config, counts as
		// a zombie payload.
		var plantConfig = GetPacketConfig(packetName)?.characterConfig as TowerDefensePlantConfig;
		bool isPlantBungiPayload = IsInstanceValid(plantConfig);
		// A plant payload also needs a landing footprint at `gridPos`; zombie payloads skip this
		// check.
		if (isPlantBungiPayload
		    && !TowerDefenseZombieBungiSpawn.HasPlantLandingFootprint(plantConfig, gridPos))
		{
			return null;
		}

		// The operations are opened only after every gate has passed, so no early return above
		// leaves one pending. The wave operation id stays -1 when there is no live wave feature.
		int battleOperationId = battleControl.BeginPendingBattleOperation();
		int ownedWaveOperationId = IsInstanceValid(waveFeature)
			? waveFeature.BeginPendingSpawnOperation()
			: -1;
		TowerDefenseZombieBungiSpawn zombie = null;
		try
		{
			// The new node receives both operation ids, so the node is what holds the pending
			// operations from here on.
			zombie = CreateBungiSpawnNode(
				packetName, gridPos, override_, waveFeature, ownedWaveOperationId,
				battleControl, battleOperationId, characterNode, spawnSource);
		}
		catch (Exception ex)
		{
			// `zombie` is still null whenever `CreateBungiSpawnNode` throws, so the cleanup mainly
			// completes the two operations opened above.
			CleanupFailedBungiSpawn(battleControl, battleOperationId, waveFeature, ownedWaveOperationId, zombie);
			GD.PushError($"[BungiSpawn] Failed to create {packetName}: {ex}");
			return null;
		}

		// An explicit camp takes precedence over `hypnoses`. Otherwise, for example, a zombie
		// payload with `hypnoses` true is hypnotised, a plant payload with `hypnoses` false is
		// hypnotised, and a plant payload with `hypnoses` true is left as it is.
		if (payloadCamp != null)
		{
			TowerDefenseCharacter.ApplySpawnCampWhenReady(
				zombie, payloadCamp.Value, assignLineColumnMark: true);
		}
		else
		{
			// 植物载荷与僵尸载荷的魅惑判定相反
			if ((!isPlantBungiPayload && hypnoses) || (isPlantBungiPayload && !hypnoses))
				zombie.Hypnoses();
		}

		// Set after the node is already in the tree, so this flag is not part of the node's state
		// when it enters the tree.
		zombie.skipPayloadPlacementCheck = skipPlacementCheck;
		return zombie;
	}

	private static bool IsBungiWaveOperationCurrent(
		int waveOperationId,
		TowerDefenseBattleFeatureWave waveFeature)
	{
		// A negative id means the caller is not tied to any wave operation, so the check passes
		// even with no wave feature.
		if (waveOperationId < 0)
			return true;

		// A real id needs a live wave feature that still reports this operation as current.
		return IsInstanceValid(waveFeature) && waveFeature.IsPendingSpawnOperationCurrent(waveOperationId);
	}

	private bool TryGetBungiSpawnContext(out TowerDefenseControlNew battleControl, out Node characterNode)
	{
		// Both outputs are assigned before any check, so callers get them even when the method
		// returns false.
		battleControl = currentControl;
		characterNode = GetCharacterNode();
		if (!IsInstanceValid(battleControl) || !IsInstanceValid(characterNode))
		{
			return false;
		}
		// A missing level control does not block the spawn; only a live one with `awardCreate` set
		// does.
		if (IsInstanceValid(battleControl.levelControl)
		    && battleControl.levelControl.awardCreate)
		{
			return false;
		}
		return true;
	}

	private static TowerDefenseZombieBungiSpawn CreateBungiSpawnNode(
		string packetName,
		Vector2I gridPos,
		TowerDefenseCharacterOverride override_,
		TowerDefenseBattleFeatureWave waveFeature,
		int ownedWaveOperationId,
		TowerDefenseControlNew battleControl,
		int battleOperationId,
		Node characterNode,
		TowerDefenseCharacter spawnSource)
	{
		// The bungee scene is loaded on first use through the lazy static property and then
		// cached.
		var zombie = TOWER_DEFENSE_ZOMBIE_BUNGI_SPAWN.Instantiate<TowerDefenseZombieBungiSpawn>();
		// Lets the bungee node inherit the spawn source's brain-retreat state; the source may be
		// null here.
		TowerDefenseZombie.InheritBrainRetreat(zombie, spawnSource);
		zombie.Set(TowerDefenseZombieBungiSpawn.PropertyName.characterName, packetName);
		zombie.Set(TowerDefenseZombieBungiSpawn.PropertyName.@override, override_);
		zombie.waveOperationOwner = waveFeature;
		zombie.waveOperationId = ownedWaveOperationId;
		zombie.battleOperationOwner = battleControl;
		zombie.battleOperationId = battleOperationId;
		// Places the node at the plant position of the target cell and records the same cell as
		// its grid position.
		zombie.SetLogicalGlobalPosition(GetMapCellPlantPos(gridPos));
		zombie.gridPos = gridPos;
		// Added to the character node last, so name, override, operation ids and position are all
		// set before it enters the tree.
		characterNode.AddChild(zombie);
		return zombie;
	}

	private static void CleanupFailedBungiSpawn(
		TowerDefenseControlNew battleControl,
		int battleOperationId,
		TowerDefenseBattleFeatureWave waveFeature,
		int ownedWaveOperationId,
		TowerDefenseZombieBungiSpawn zombie)
	{
		// The battle operation is always completed, while the wave operation is completed only
		// when one was actually opened (id >= 0) and its owner is still alive.
		battleControl.CompletePendingBattleOperation(battleOperationId);
		if (ownedWaveOperationId >= 0 && IsInstanceValid(waveFeature))
		{
			waveFeature.CompletePendingSpawnOperation(ownedWaveOperationId);
		}

		// The queued-for-deletion check avoids queuing the same node twice.
		if (IsInstanceValid(zombie) && !zombie.IsQueuedForDeletion())
		{
			zombie.QueueFree();
		}
	}

	/// <summary>
	/// 主机端广播蹦极召唤出的角色。
	/// </summary>
	internal static void SyncBungiSpawn(
		string packetName,
		TowerDefenseCharacter payload,
		bool skipPlacementCheck)
	{
		// Only the host in a multiplayer match publishes; single-player and clients return without
		// doing anything.
		if (!Global.Instance.isMultiplayerMode || !MultiPlayerManager.Instance.isHost)
			return;

		Godot.Collections.Dictionary payloadBuyArgument = null;
		// For a zombie payload with `skipPlacementCheck`, only this one key is sent.
		if (skipPlacementCheck)
		{
			payloadBuyArgument = new Godot.Collections.Dictionary
			{
				["plant_skip_placement_check"] = true
			};
		}

		// For a plant payload this dictionary replaces the one above, so only the two plant keys
		// are sent, both false.
		if (payload is TowerDefensePlant)
		{
			payloadBuyArgument = new Godot.Collections.Dictionary
			{
				["plant_no_limit"] = false,
				["plant_play_audio"] = false,
			};
		}

		// A null `spawnState` is passed when neither branch applied.
		PublishSpawnedCharacter(packetName, payload, false, spawnState: payloadBuyArgument);
	}

	/// <summary>
	/// 获取角色节点
	/// </summary>
	public static Node2D GetCharacterNode()
	{
		// Returns null before the manager is ready.
		if (Instance == null) return null;
		// In the level editor stage, spawned characters go under the map editor's character node
		// rather than under a battle control.
		if (Global.Instance.isEditor && SceneManager.CurrentScene == "LevelEditorStage" &&
		    IsInstanceValid(LevelEditorMapEditor.instance))
		{
			return LevelEditorMapEditor.instance.characterNode;
		}
		// Without a live battle control, `ObjectManager.Instance` serves as the fallback parent.
		if (!IsInstanceValid(Instance.currentControl))
		{
			return ObjectManager.Instance;
		}

		return Instance.currentControl.characterNode;
	}
	
	
	/// <summary>
	/// 角色管理器注册
	/// </summary>
	public void CharacterRegister(TowerDefenseCharacter character)
	{
		// The character is registered before its handle is requested.
		characterRegistry.Register(character);
		character.GetHandle();
	}
	public void CharacterUnregister(TowerDefenseCharacter character)
	{
		// The lifecycle notice comes after removal, so the character is already out of the
		// registry when it is reported as unregistered.
		characterRegistry.Unregister(character);
		character.Lifecycle("unregistered");
	}
	
	/// <summary>
	/// 获取精灵
	/// </summary>
	public static AdobeAnimateSprite GetCharacterSprite(string charcterSpriteName)
	{
		// Returns null when the resource manager has no valid scene under that name, or when the
		// instance is not an `AdobeAnimateSprite`.
		var spriteScene = ResourceManager.Instance.GetCharacterSprite(charcterSpriteName);
		return IsInstanceValid(spriteScene) ? spriteScene.Instantiate() as AdobeAnimateSprite : null;
	}

	/// <summary>
	/// 获取角色卡片对应的动画场景。
	/// 优先按卡片 saveKey 查找，再按角色名查找。
	/// </summary>
	public static PackedScene GetPacketSpriteScene(TowerDefensePacketConfig config, bool builtInOnly = false)
	{
		// `builtInOnly` selects the built-in sprite table instead of the full character sprite
		// table.
		if (!IsInstanceValid(config) || ResourceManager.Instance is null)
			return null;
		var rm = ResourceManager.Instance;
		var library = builtInOnly ? rm.BuiltInSprites : rm.CHARCTAER_SPRITE;

		// A `saveKey` entry is used only if it is a `PackedScene`; any other value falls through
		// to the name lookup.
		if (!string.IsNullOrEmpty(config.saveKey) && library.TryGetValue(config.saveKey, out var r))
			if (r is PackedScene packed)
				return packed;

		// Falls back to the character config's name; a missing config or empty name gives null.
		var ch = config.characterConfig;
		if (!IsInstanceValid(ch) || string.IsNullOrEmpty(ch.name))
			return null;
		// With `builtInOnly` the name is looked up directly in the built-in table; otherwise the
		// resource manager's own sprite lookup is used.
		return builtInOnly
			? (library.TryGetValue(ch.name, out var named) ? (PackedScene)named : null)
			: rm.GetCharacterSprite(ch.name);
	}

	/// <summary>
	/// 获取角色卡片对应的动画实例。
	/// </summary>
	public static AdobeAnimateSprite GetPacketSprite(TowerDefensePacketConfig config, bool builtInOnly = false)
	{
		// Null when no scene is found, or when the instance is not an `AdobeAnimateSprite`.
		var scene = GetPacketSpriteScene(config, builtInOnly);
		return IsInstanceValid(scene)
			? scene.Instantiate() as AdobeAnimateSprite
			: null;
	}

	/// <summary>
	/// 把 standalone 精灵的后置部件设为显示在父节点之后。
	/// 返回 (键, 节点) 列表；没有后置部件时返回 null。
	/// </summary>
	internal static System.Collections.Generic.List<(string Index, AdobeAnimateSprite Target)>
		PrepareStandaloneSpriteLayers(AdobeAnimateSprite sprite)
	{
		// Null both for sprites that are not `AdobeAnimateSpriteBase` and for sprites with no
		// behind parts declared.
		var specs = (sprite as AdobeAnimateSpriteBase)?.standaloneBehindParts;
		if (specs is null || specs.Count == 0)
			return null;

		var parts = new System.Collections.Generic.List<(string Index, AdobeAnimateSprite Target)>(specs.Count);
		foreach (var (index, path) in specs)
		{
			// Paths that resolve to nothing, or to a node outside this sprite's subtree, are
			// skipped. If none resolve, the result is an empty list, not null.
			var target = sprite.GetNodeOrNull<AdobeAnimateSprite>(path);
			if (target is not null && sprite.IsAncestorOf(target))
			{
				// With relative Z and offset 0, each part shares its parent's Z layer and is drawn
				// just behind the parent.
				target.ZAsRelative = true;
				target.ZIndex = 0;
				target.ShowBehindParent = true;
				parts.Add((index, target));
			}
		}

		return parts;
	}

	/// <summary>
	/// 获取角色场景
	/// </summary>
	public static PackedScene GetChacraterScene(string charcterName)
	{
		// Delegates the lookup to the resource manager.
		return ResourceManager.Instance.GetCharacterScene(charcterName);
	}

	/// <summary>
	/// 生成角色实例
	/// </summary>
	public TowerDefenseCharacter CreateCharacter(string characterName, Vector2I gridPos = default)
	{
		// `default` is (0,0), so a caller cannot ask for cell (0,0); both an omitted argument and
		// (0,0) become (-1,-1).
		if (gridPos == default)
			gridPos = new Vector2I(-1, -1);
		// A mod-provided character wins; a warning is logged only when the mod load returns an
		// error text, and the built-in scene is used as the fallback either way.
		if (!ModLoader.TryInstantiateEffectiveCharacter(characterName, out var character, out var modError))
		{
			if (!string.IsNullOrWhiteSpace(modError))
				GD.PushWarning($"[TowerDefenseManager] Mod 角色脚本实例化失败，回退内置场景路径：{characterName}: {modError}");
			character = GetChacraterScene(characterName).Instantiate<TowerDefenseCharacter>();
		}
		// The grid position is set before the instance is returned, before any caller adds it to
		// the tree.
		character.gridPos = gridPos;
		// A zombie carries its packet so its death is recorded (DestroySet); plants get theirs when planted.
		if (character is TowerDefenseZombie)
			character.packet = GetPacketConfigReadOnlyByCharacterName(characterName);
		return character;
	}
	
	/// <summary>
	/// 获取阿尼姆金币数量
	/// </summary>
	public long GetCoin()
	{
		// Reports 0 when no coin bank has been found.
		return _coinBank?.num ?? 0;
	}
	
	//增加阿尼姆
	public void AddCoin(long num)
	{
		// 沙盒战局不累加到全局 CoinBank。
		if (IsInstanceValid(currentControl) && currentControl.process is TowerDefenseBattleProcessSandbox)
			return;
		// Outside sandbox battles the amount goes to the coin bank; with no coin bank the call
		// does nothing.
		_coinBank?.AddNum(num);
	}

	//使用阿尼姆
	public void UseCoin(long num)
	{
		// Does nothing when no coin bank has been found.
		_coinBank?.UseCoin(num);
	}


	/// <summary>
	/// Null when the name is missing, or when the entry is not a `CollectableConfig`.
	/// </summary>
	public static CollectableConfig GetCollectable(string collectableName)
	{
		return ResourceManager.Instance.COLLECTABLES.TryGetValue(collectableName, out var r) 
			? r as CollectableConfig 
			: null;
	}

	/// <summary>
	/// 获取奖励对应的原始工具配置。
	/// COLLECTABLES 没有对应配置时，再从
	/// ResourceManager.SHOVELS / MOWERS 中查找。
	/// </summary>
	public static Resource GetCollectableRewardConfig(string rewardName)
	{
		// Blank or whitespace names return null before any table is read.
		if (string.IsNullOrWhiteSpace(rewardName))
			return null;

		// The collectable's own `config` is preferred when it exists.
		var collectableConfig = GetCollectable(rewardName)?.config;
		if (collectableConfig is not null)
			return collectableConfig;

		var resourceManager = ResourceManager.Instance;
		// Shovels are checked before mowers. If a shovel entry exists but is not a `ShovelConfig`,
		// the result is null and mowers are not consulted.
		return resourceManager.SHOVELS.TryGetValue(rewardName, out var shovel)
			? shovel as ShovelConfig
			: resourceManager.MOWERS.TryGetValue(rewardName, out var mower)
				? mower as MowerConfig
				: null;
	}
	
	//初始化
	public override void _Ready()
	{
		// `Instance` is set first, so static helpers such as `GetCharacterNode` see this manager
		// during the rest of setup.
		Instance = this;
		eventBus = BattleEventBus.Instance;
		characterRegistry = new TowerDefenseBattleCharacterRegistry();
		AddChild(characterRegistry);
		// The target system is built from the registry, so the registry has to exist first.
		targetSystem = new TargetSystem(characterRegistry, this);
		AddChild(targetSystem);
		damagePipeline = new DamagePipeline();
		// From here on, every character-destroy event on the bus reaches `CharacterDestroy`.
		BattleEventBus.Instance.OnCharacterDestroy += CharacterDestroy;
		// Resolved by scene-unique name, so the scene must contain a node marked `%CoinBank`.
		_coinBank = GetNode<CoinBank>("%CoinBank");
		// Syncing from the save runs after `_coinBank` is assigned, so the coin bank is available
		// to the sync.
		GameSaveManager.Instance?.SyncCoinBankFromSave();
	}

	/// <summary>
	/// 地图变化时刷新网格缓存并重新评估角色睡眠状态
	/// </summary>
	public void MapIsChange()
	{
		// Grid metrics are refreshed before sleep states, so sleep reevaluation sees the new map
		// size and origin.
		RefreshMapGridMetrics();
		ReevaluateCharacterSleepStates();
	}

	/// <summary>
	/// 重算并缓存战场网格尺寸，并刷新角色血条的可见性。
	/// </summary>
	internal void RefreshMapGridMetrics()
	{
		// Clears the cached map environment before the grid values are read again.
		TowerDefenseProcessModeDispatch.InvalidateMapEnvironment();
		gridSize = GetMapGridSize();
		gridBeginPos = GetMapGridBeginPos();
		gridNum = GetMapGridNum();

		// 刷新角色血条在种植区域内的可见性
		if (IsInstanceValid(characterRegistry))
		{
			// Each registered character's health bar rechecks its visibility in the planting area.
			foreach (var character in characterRegistry.GetCleanCharactersList())
			{
				character.showHealthComponent?.RefreshPlantingAreaVisibility();
			}
		}
	}

	private void ReevaluateCharacterSleepStates()
	{
		if (!IsInstanceValid(characterRegistry))
			return;

		// Freed characters are skipped, and characters without a sleep component are passed over
		// by the null-conditional calls.
		var characters = characterRegistry.GetCleanCharactersList();
		for (int index = 0; index < characters.Count; index++)
		{
			var character = characters[index];
			if (!IsInstanceValid(character))
				continue;

			var sleepComponent = character.componentManager?
				.GetRuntime<SleepComponent>("character.sleep");
			sleepComponent?.ReevaluateEnvironmentState();
		}
	}
	
	public void CharacterDestroy(TowerDefensePacketConfig _packet, Vector2 pos, Vector2 _gridPos,
		CHARACTER_CAMP _camp, double _scale = 1.0f, double _hitpointScale = 1.0f, bool brainRetreating = false)
	{
		// Only zombie packets are recorded; plants and invalid packets return early.
		if(!IsInstanceValid(_packet)) return;
		var zombieConfig = _packet.characterConfig as TowerDefenseZombieConfig;
		if (zombieConfig == null) return;

		// Over the limit means the death happened at or to the right of the x position of cell
		// (4,0). For example, a zombie dying exactly at that cell's x counts as over the limit.
		var isOverLimit = pos.X >= GetMapCellPos(new Vector2I(4, 0)).X;

		// The seventh constructor argument is always false. The eighth is true only for a packet
		// whose `saveKey` is not "ZombieAngel" and whose death position is over the limit.
		DeathHistory.Add(new TowerDefenseDeathRecord(
			_packet,
			pos,
			(Vector2I)_gridPos,
			_camp,
			_scale,
			_hitpointScale,
			false,
			_packet.saveKey != "ZombieAngel" && isOverLimit,
			brainRetreating));
	}

	/// <summary>
	/// 清空死亡记录。
	/// </summary>
	public static void ClearDeathRecords()
		=> DeathHistory.Clear();

	/// <summary>
	/// Delegates to `DeathHistory` with the same camp and eligibility filter.
	/// </summary>
	internal static bool HasDeathRecord(CHARACTER_CAMP camp, bool requireAngelEligible = false)
		=> DeathHistory.HasDeathRecord(camp, requireAngelEligible);

	/// <summary>
	/// Delegates to `DeathHistory`; the out record is filled only when it returns true.
	/// </summary>
	internal static bool TryTakeLatestDeathRecord(
		CHARACTER_CAMP camp,
		bool requireAngelEligible,
		out TowerDefenseDeathRecord record)
		=> DeathHistory.TryTakeLatest(camp, requireAngelEligible, out record);
	
	/// <summary>
	/// 获取当前世界对应的出土特效名称
	/// </summary>
	public string GetEffectDirtName()
	{
		// Falls back to "DirtSpawnDirt" when the resource has no `effect_dirt_name` property, or
		// when that dictionary has no entry for the homeworld's integer value.
		var homeworld = GetLevelHomeworld();
		var variant = ResourceManager.Instance.Get("effect_dirt_name");
		if (variant.VariantType == Variant.Type.Nil)
			return "DirtSpawnDirt";

		var dirtEffectNames = variant.AsGodotDictionary();
		return dirtEffectNames.ContainsKey((int)homeworld) ? dirtEffectNames[(int)homeworld].AsString() : "DirtSpawnDirt";
	}
	
	/// <summary>
	/// 获取特效精灵
	/// </summary>
	public AdobeAnimateSprite GetEffectSprite(string effectSpriteName)
	{
		// Uses the same sprite table as `GetCharacterSprite`, but without its null and type
		// checks.
		return ResourceManager.Instance.GetCharacterSprite(effectSpriteName).Instantiate() as AdobeAnimateSprite;
	}
	
	/// <summary>
	/// 生成一次性粒子效果
	/// </summary>
	public static TowerDefenseEffectParticlesOnce CreateEffectParticlesOnce(
		PackedScene scene, Vector2I gridPos = default)
	{
		// As in `CreateCharacter`, the default (0,0) becomes (-1,-1).
		if (gridPos == default)
			gridPos = new Vector2I(-1, -1);
		// Wraps the given scene in the shared one-shot particle node; the result is not yet added
		// to the tree.
		var once = TOWER_DEFENSE_EFFECT_PARTICLES_ONCE.Instantiate() as TowerDefenseEffectParticlesOnce;
		once.Init(scene);
		once.gridPos = gridPos;
		return once;
	}

	/// <summary>
	/// 生成一次性特效
	/// </summary>
	public static TowerDefenseEffectSpriteOnce CreateEffectSpriteOnce(
		PackedScene scene, Vector2I gridPos = default, string clip = "")
	{
		if (gridPos == default)
			gridPos = new Vector2I(-1, -1);
		// Wraps the given scene in the shared one-shot sprite node with the requested clip; the
		// caller adds it to the tree.
		var once = TOWER_DEFENSE_EFFECT_SPRITE_ONCE.Instantiate() as TowerDefenseEffectSpriteOnce;
		once.Init(scene, clip);
		once.gridPos = gridPos;
		return once;
	}

	/// <summary>
	/// 角色子场景死亡灰烬动画特效
	/// </summary>
	public static TowerDefenseEffectSpriteOnce CreateCharacterAshEffect(TowerDefenseCharacter character)
	{
		// No ash effect is made for characters without a live instance, for characters in water,
		// or when the instance has no ash scene.
		if (!IsInstanceValid(character?.instance)
		    || character.inWater
		    || !IsInstanceValid(character.instance.ashScene))
			return null;

		var characterRoot = GetCharacterNode();
		if (!IsInstanceValid(characterRoot))
			return null;

		var sprite = character.instance.ashScene.Instantiate<AdobeAnimateSprite>();
		// The character configures the ash sprite before it is wrapped in the one-shot node.
		character.ConfigureAshSprite(sprite);
		var once = TOWER_DEFENSE_EFFECT_SPRITE_ONCE.Instantiate<TowerDefenseEffectSpriteOnce>();
		once.InitScene(sprite, sprite.clip);
		once.gridPos = character.gridPos;
		// Matches the character's logical position and its combined node and transform-point
		// scale.
		once.GlobalPosition = character.GetLogicalGlobalPosition(character.sprite);
		once.Scale = character.Scale * character.transformPoint.Scale;
		characterRoot.AddChild(once);
		// The Z index is lowered only after `AddChild`, placing the ash six layers below its
		// default.
		once.ZIndex -= 6;
		return once;
	}
}
