/*
 * Gives the tower-defense manager its map, mower, packet-bank and packet-config lookups, plus the
 * spawning of collectible packets. Map queries go through a map feature on the current battle
 * control, cached per control. When no valid feature exists they fall back to the level editor's
 * map or to neutral defaults such as zero vectors, empty arrays or an unchanged multiplier.
 * ReleaseBattleReferences clears that cached state when a control goes away. It also finds the
 * next level of a mod catalog session, and turns packet configs from ResourceManager into dropped
 * packet nodes or DropItemReward drops.
 */
using Godot;
using Godot.Collections;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ZLogger;
using ModNamespace = DALVEVAN.ModEditor.ModSystem;

public partial class TowerDefenseManager : Node2D
{
	/// <summary>
	/// State is cleared only when the given control is still the current one, so releasing an older
	/// control cannot wipe a newer battle's references. The static map-feature cache is checked
	/// separately because it may still point at this control after currentControl has moved on.
	/// </summary>
	public void ReleaseBattleReferences(TowerDefenseControlNew control, bool preserveLevelConfig)
	{
		if (currentControl == control)
		{
			currentControl = null;
			if (!preserveLevelConfig) currentLevelConfig = null;
			_groupCache.Clear();
			_groupCacheFrame = -1;
		}
		if (_cachedMapFeatureControl == control)
		{
			_cachedMapFeature = null;
			_cachedMapFeatureControl = null;
		}
	}

	/// <summary>
	/// The map feature is cached in static fields keyed by the control it came from, so repeated
	/// calls skip GetFeature until the current control changes. When the current control is missing
	/// or freed, the cache is dropped and the level editor's map feature is used instead, so map
	/// helpers also work in the editor.
	/// </summary>
	public static TowerDefenseBattleFeatureMap GetMapFeature()
	{
		if (Instance == null) return null;
		var control = Instance.currentControl;
		if (GodotObject.IsInstanceValid(control))
		{
			// A hit needs a non-null cached feature, so a control without a map feature is queried
			// again on every call.
			if (_cachedMapFeature != null && _cachedMapFeatureControl == control)
				return _cachedMapFeature;
			_cachedMapFeatureControl = control;
			_cachedMapFeature = control.GetFeature(FeatureName_Map) as TowerDefenseBattleFeatureMap;
			return _cachedMapFeature;
		}
		_cachedMapFeature = null;
		_cachedMapFeatureControl = null;
		if (GodotObject.IsInstanceValid(LevelEditorMapEditor.instance)
			&& GodotObject.IsInstanceValid(LevelEditorMapEditor.instance.mapFeature))
			return LevelEditorMapEditor.instance.mapFeature;
		return null;
	}

	/// <summary>
	/// Without a valid map config the multiplier is returned untouched, e.g. 0.8 stays 0.8.
	/// </summary>
	public static double ApplyMapPacketCooldownRules(
		TowerDefenseEnum.PACKET_TYPE packetType,
		double multiplier,
		TowerDefenseCharacterConfig characterConfig = null)
	{
		TowerDefenseMapConfig map = GetActiveMapConfig();
		return GodotObject.IsInstanceValid(map)
			? map.ApplyPacketCooldownRules(packetType, multiplier, characterConfig)
			: multiplier;
	}

	public static bool MapIgnoresDynamicPacketCostGrowth(TowerDefenseEnum.PACKET_TYPE packetType)
	{
		TowerDefenseMapConfig map = GetActiveMapConfig();
		return GodotObject.IsInstanceValid(map) && map.IgnoresDynamicPacketCostGrowth(packetType);
	}

	/// <summary>
	/// Grid coordinates are one-based, so one is subtracted from each axis first. For example,
	/// gridPos (3,2) with gridBeginPos (100,50) and gridSize (80,100) becomes (2,1), giving
	/// (100+160+40, 50+100+offset) = (300, 150+offset), where offset is the plant offset scaled by
	/// the map control's global Y scale.
	/// </summary>
	public static Vector2 GetMapCellPlantPos(Vector2I gridPos)
	{
		if (Instance == null) return Vector2.Zero;
		var map=GetMapFeature();
		if (map==null || !GodotObject.IsInstanceValid(map.mapControl)) return Vector2.Zero;
		gridPos -= Vector2I.One;
		return Instance.gridBeginPos
			+ new Vector2(gridPos.X, gridPos.Y) * Instance.gridSize
			+ new Vector2(Instance.gridSize.X / 2, (float)Instance.GetMapPlantOffset() * map.mapControl.GlobalScale.Y);
	}

	public static double GetMapLineY(int line)
	{
		if (Instance == null) return 0d;
		var map=GetMapFeature();
		if (map==null || !GodotObject.IsInstanceValid(map.mapControl)) return 0d;
		line -= 1;
		return Instance.gridBeginPos.Y + line * Instance.gridSize.Y
			+ Instance.GetMapPlantOffset() * map.mapControl.GlobalScale.Y;
	}

	/// <summary>
	/// Each accessor from here on resolves the map feature again and returns null, a fresh empty
	/// collection or a default rect when it is invalid. Writes to those empty collections never
	/// reach a map.
	/// </summary>
	public TowerDefenseMapConfig GetCurrentMapConfig()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.config : null;
	}
	public TowerDefenseMap GetMapCurrentMap()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.currentMap : null;
	}
	public PacketPickControl GetPacketPickControl()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.packetPickControl : null;
	}
	public static bool MapLineHasType(int line, TowerDefenseEnum.PLANTGRIDTYPE type)
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) && map.LineHasType(line, type);
	}
	public Godot.Collections.Array<Godot.Collections.Array> GetMapPlantGrid()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.plantGrid : new();
	}
	public Godot.Collections.Array<bool> GetMapLineUseArr()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.lineUse : new();
	}
	public Godot.Collections.Array GetMapIceCapList()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.iceCapList : new();
	}
	public Rect2 GetGroundRect()
	{
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) ? map.groundRect : default;
	}
	public void SetIceCapPos(int line, Vector2 pos)
	{
		var map = GetMapFeature();
		if (GodotObject.IsInstanceValid(map)) map.SetIceCapPos(line, pos);
	}
	public bool TryGetIceCapFrontX(int line, out float frontX)
	{
		// The out value is set first because the && below may short-circuit before
		// TryGetIceCapFrontX assigns it.
		frontX = 0f;
		var map = GetMapFeature();
		return GodotObject.IsInstanceValid(map) && map.TryGetIceCapFrontX(line, out frontX);
	}
	public static bool MapHasSpecialRule(StringName ruleId)
	{
		TowerDefenseMapConfig map = GetActiveMapConfig();
		return GodotObject.IsInstanceValid(map) && map.HasSpecialRule(ruleId);
	}

	public static bool MapSpecialRulesPreventSleep()
	{
		TowerDefenseMapConfig map = GetActiveMapConfig();
		return GodotObject.IsInstanceValid(map) && map.SpecialRulesPreventSleep();
	}

	/// <summary>
	/// Both the feature and its config must be valid, so callers only need the single validity
	/// check on the result.
	/// </summary>
	private static TowerDefenseMapConfig GetActiveMapConfig()
	{
		TowerDefenseBattleFeatureMap feature = GetMapFeature();
		return GodotObject.IsInstanceValid(feature) && GodotObject.IsInstanceValid(feature.config)
			? feature.config
			: null;
	}

	public static TowerDefenseMap GetActiveMapNode()
	{
		// Instance is tested with IsInstanceValid rather than a null check, so a freed manager
		// also yields null.
		TowerDefenseManager manager = Instance;
		if (!GodotObject.IsInstanceValid(manager))
			return null;
		TowerDefenseMap mapNode = manager.GetMapCurrentMap();
		return GodotObject.IsInstanceValid(mapNode) ? mapNode : null;
	}

	public static double GetMapOutgoingDamageMultiplier(TowerDefenseCharacter source)
	{
		TowerDefenseMap mapNode = GetActiveMapNode();
		return mapNode == null
			? 1d
			: mapNode.GetOutgoingDamageMultiplier(source);
	}

	public static int GetMapBloverRepeatCount(TowerDefensePlant plant)
	{
		TowerDefenseMap mapNode = GetActiveMapNode();
		return mapNode == null
			? 1
			: Math.Max(1, mapNode.GetBloverRepeatCount(plant));
	}

	/// <summary>
	/// Walks the chapters and levels of the session's catalog in order until it passes the level
	/// whose save key matches the session, then takes the very next level, which may open the
	/// following chapter. A lock or unmet open key on that level or its chapter ends the search
	/// with null instead of skipping ahead. On success it sets currentLevelConfig, selects the new
	/// identity in the session and stores the chapter and level indices in Global.
	/// </summary>
	private TowerDefenseLevelBaseConfig SelectNextModLevel()
	{
		var identity = ModNamespace.ValriLioLevelSession.Current;
		if (identity == null) return null;
		// The owner mod id is compared case-insensitively, while the catalog key must match
		// exactly.
		var catalog = ModNamespace.ValriLioContentCatalog.GetCatalogs().FirstOrDefault(item =>
			string.Equals(item.OwnerModId, identity.OwnerModId, StringComparison.OrdinalIgnoreCase)
			&& item.Key == identity.CatalogKey);
		if (catalog == null) return null;
		var chapters = catalog.Data["Chapter"].AsGodotArray();
		bool found = false;
		for (int chapter = 0; chapter < chapters.Count; chapter++)
		{
			var chapterData = chapters[chapter].AsGodotDictionary();
			var levels = chapterData["Level"].AsGodotArray();
			for (int level = 0; level < levels.Count; level++)
			{
				var levelData = levels[level].AsGodotDictionary();
				string saveKey = levelData["SaveKey"].AsString();
				// The matching level only sets found and continues, so the next iteration is the
				// candidate. If the current level is last in the catalog, the loops end and null
				// is returned.
				if (!found)
				{
					found = saveKey == identity.LevelSaveKey;
					continue;
				}
				if (chapterData.GetValueOrDefault("Lock", false).AsBool()) return null;
				string chapterOpenKey = chapterData.GetValueOrDefault("OpenKey", "").AsString();
				if (!ModOpen(chapterOpenKey, identity)) return null;
				string levelOpenKey = levelData.GetValueOrDefault("OpenKey", "").AsString();
				if (!ModOpen(levelOpenKey, identity)) return null;
				var difficulties = levelData["Level"].AsGodotDictionary();
				// If the level has no non-empty entry for the session's difficulty, Normal is
				// used. For example, a session on Hard moving to a level that defines only Normal
				// continues on Normal.
				string difficulty = identity.Difficulty;
				if (difficulties.GetValueOrDefault(difficulty, "").AsString().Length == 0)
					difficulty = "Normal";
				// The with expression keeps the owner and catalog of the current identity and
				// changes only the save key and difficulty.
				var next = identity with { LevelSaveKey = saveKey, Difficulty = difficulty };
				if (!ModNamespace.ValriLioContentCatalog.TryResolve(
					next, out var resolved, out _)) return null;
				currentLevelConfig = resolved;
				ModNamespace.ValriLioLevelSession.Select(next);
				Global.Instance.currentChapterId = chapter;
				Global.Instance.currentLevelId = level;
				return resolved;
			}
		}
		return null;
	}

	/// <summary>
	/// An empty key always opens, and the literal Lock never does. Any other key opens only if
	/// FinishCount is above zero for the identity with its save key replaced by the key, so the
	/// other fields, such as difficulty, stay those of the current session.
	/// </summary>
	internal static bool ModOpen(string key, ModNamespace.ValriLioLevelIdentity identity)
	{
		return key.Length == 0
			? true
			: key != "Lock" && ModNamespace.ValriLioPlayerProgressService.FinishCount(
				identity with { LevelSaveKey = key }) > 0;
	}

	public static MowerConfig GetMowerConfig(string mowerName)
	{
		return (MowerConfig)ResourceManager.Instance.MOWERS[mowerName];
	}
	public static Godot.Collections.Array GetMowerList()
	{
		// The names follow the enumeration order of the MOWERS keys.
		List<Variant> mowerNameList = [];
		foreach (var mowerName in ResourceManager.Instance.MOWERS.Keys)
		{
			mowerNameList.Add((Variant)mowerName);
		}
		var godotArray = new Godot.Collections.Array();
		foreach (var item in mowerNameList)
		{
			godotArray.Add(item);
		}
		return godotArray;
	}
	public int GetMowerNum()
	{
		return GetMower().Count;
	}
	public Godot.Collections.Array GetMower()
	{
		return _GetNodesInGroupCached("Mower");
	}
	public TowerDefenseMower CreateMower(int line)
	{
		var feature = GetMowerFeature();
		return feature == null ? null : feature.CreateMower(line);
	}
	/// <summary>
	/// Null when there is no current control or its mower feature is not of the expected type.
	/// </summary>
	public TowerDefenseBattleFeatureMower GetMowerFeature() =>
		currentControl?.GetFeature(FeatureName_Mower) as TowerDefenseBattleFeatureMower;
	public TowerDefenseMowerManager GetMowerManager()
	{
		var feature = GetMowerFeature();
		return feature == null ? null : feature.mowerManager;
	}
	public static NpcTalkConfig GetNpcTalk(string npcTalkName)
	{
		// An empty name returns null without a warning. A name that is missing from TALKS, or
		// whose entry is not an NpcTalkConfig, logs a warning and returns null.
		if (string.IsNullOrEmpty(npcTalkName)) return null;

		if (ResourceManager.Instance.TALKS.TryGetValue(npcTalkName, out var cachedConfig)
			&& cachedConfig is NpcTalkConfig cachedTalk)
		{
			return cachedTalk;
		}
		GD.PushWarning($"[NpcTalk] Talk '{npcTalkName}' is unavailable.");
		return null;
	}

	public static bool IsPointerInPacketBankArea(Vector2 screenPosition)
	{
		TowerDefenseManager manager = Instance;
		if (!GodotObject.IsInstanceValid(manager))
			return false;
		TowerDefenseInGamePacketBank packetBank = manager.GetPacketBank();
		// A hidden packet bank never claims the pointer, even if the position lies inside its
		// rect.
		if (!GodotObject.IsInstanceValid(packetBank) || !packetBank.IsVisibleInTree())
			return false;
		return packetBank.GetGlobalRect().HasPoint(screenPosition);
	}

	public static bool IsHoldingPacket()
	{
		TowerDefenseManager manager = Instance;
		if (!GodotObject.IsInstanceValid(manager))
			return false;
		PacketPickControl pickControl = manager.GetPacketPickControl();
		// Holding means the pick control exists and currently has a valid packetPick.
		return GodotObject.IsInstanceValid(pickControl)
			&& GodotObject.IsInstanceValid(pickControl.packetPick);
	}

	public TowerDefenseInGamePacketBank GetPacketBank()
	{
		var feature = GetPacketBankFeature();
		return feature == null ? null : feature.packetBank;
	}
	public TowerDefenseBattleFeaturePacketBank GetPacketBankFeature() =>
		currentControl?.GetFeature(FeatureName_PacketBank) as TowerDefenseBattleFeaturePacketBank;
	public static TowerDefensePacketBankData GetPacketBankData(string packetBank)
	{
		if (ResourceManager.Instance == null)
		{
			_logger.ZLogError($"GetPacketBankData: ResourceManager.Instance is null");
			return null;
		}
		// The readiness check runs before any lookup and is labelled with the caller and packet
		// bank name. Each later failure logs an error and returns null, and the missing-key
		// message lists every available key.
		ResourceManager.Instance.RequireFullGameplayResourcesReady("GetPacketBankData(" + packetBank + ")");
		if (string.IsNullOrEmpty(packetBank) || !ResourceManager.Instance.TOWERDEFENSE_PACKETBANKS.ContainsKey(packetBank))
		{
			_logger.ZLogError($"GetPacketBankData: '{packetBank}' not found in TOWERDEFENSE_PACKETBANKS, keys={string.Join(",", ResourceManager.Instance.TOWERDEFENSE_PACKETBANKS.Keys)}");
			return null;
		}
		var value = ResourceManager.Instance.TOWERDEFENSE_PACKETBANKS[packetBank];
		if (value == null || !GodotObject.IsInstanceValid(value))
		{
			_logger.ZLogError($"GetPacketBankData: '{packetBank}' value is null/invalid");
			return null;
		}
		return value;
	}
	public static TowerDefensePacketConfig GetPacketConfigReadOnlyByCharacterName(string characterName)
	{
		// An empty name returns null at once. Otherwise every packet name is scanned and the first
		// config whose character config name matches is returned, shared and not duplicated.
		if (ResourceManager.Instance == null || characterName == "")
			return null;

		ResourceManager.Instance.RequireFullGameplayResourcesReady("GetPacketConfigReadOnlyByCharacterName");
		foreach (string packetName in ResourceManager.Instance.GetPacketNames())
		{
			TowerDefensePacketConfig packetConfig = GetPacketConfigReadOnly(packetName);
			if (!GodotObject.IsInstanceValid(packetConfig))
				continue;
			if (!GodotObject.IsInstanceValid(packetConfig.characterConfig))
				continue;
			if (packetConfig.characterConfig.name == characterName)
				return packetConfig;
		}
		return null;
	}
	public static Godot.Collections.Array<TowerDefensePacketConfig> GetPacketConfigCostLower(int cost, TowerDefenseEnum.PACKET_TYPE type)
	{
		// In this lower-bound query, PACKET_TYPE.NOONE acts as a wildcard that accepts every type.
		return CollectPacketConfigsByCost(packetConfig =>
			packetConfig.GetCost(false) <= cost &&
			(packetConfig._GetType() == type || type == TowerDefenseEnum.PACKET_TYPE.NOONE));
	}
	public static Godot.Collections.Array<TowerDefensePacketConfig> GetPacketConfigCostLowerWithTypeList(int cost, Godot.Collections.Array<TowerDefenseEnum.PACKET_TYPE> typeList)
	{
		return CollectPacketConfigsByCost(packetConfig =>
			packetConfig.GetCost(false) <= cost && typeList.Contains(packetConfig._GetType()));
	}

	/// <summary>
	/// Every packet resource is recorded in _packetConfigRefCache, where TryAdd keeps the first
	/// entry per name. Packets whose character is neither a plant nor a zombie config are skipped.
	/// Those passing the predicate are deep-duplicated, so callers can edit the results without
	/// touching the shared resources.
	/// </summary>
	private static Godot.Collections.Array<TowerDefensePacketConfig> CollectPacketConfigsByCost(
		Func<TowerDefensePacketConfig, bool> predicate)
	{
		List<TowerDefensePacketConfig> configs = [];
		ResourceManager.Instance.RequireFullGameplayResourcesReady("CollectPacketConfigsByCost");
		foreach (var entry in ResourceManager.Instance.TOWERDEFENSE_PACKETS)
		{
			if (entry.Value is not TowerDefensePacketConfig packetConfig)
				continue;

			string packetName = entry.Key;
			// The reference is recorded before the plant/zombie filter, so filtered-out packets
			// are cached too.
			_packetConfigRefCache.TryAdd(packetName, packetConfig);

			if (packetConfig.characterConfig is not TowerDefensePlantConfig
				&& packetConfig.characterConfig is not TowerDefenseZombieConfig)
			{
				continue;
			}

			if (predicate(packetConfig))
				configs.Add(packetConfig.Duplicate(true) as TowerDefensePacketConfig);
		}

		Godot.Collections.Array<TowerDefensePacketConfig> result = [];
		foreach (var cfg in configs)
			result.Add(cfg);
		return result;
	}
	public static Godot.Collections.Array<TowerDefensePacketConfig> GetPacketConfigCostUpper(int cost, TowerDefenseEnum.PACKET_TYPE type)
	{
		// Unlike the lower-bound variant, the type must match exactly and NOONE is not a wildcard.
		return CollectPacketConfigsByCost(packetConfig =>
			packetConfig.GetCost(false) >= cost && packetConfig._GetType() == type);
	}
	public static Godot.Collections.Array<TowerDefensePacketConfig> GetPacketConfigCostUpperWithTypeList(int cost, Godot.Collections.Array<TowerDefenseEnum.PACKET_TYPE> typeList)
	{
		return CollectPacketConfigsByCost(packetConfig =>
			packetConfig.GetCost(false) >= cost && typeList.Contains(packetConfig._GetType()));
	}

	public static TowerDefensePacketConfig GetPacketConfig(string packetName)
	{
		// Drop-item packets are created first and skip the ResourceManager lookup and duplication.
		if (DropItemReward.TryCreatePacket(packetName, out TowerDefensePacketConfig dropItemPacket)) return dropItemPacket;
		if (ResourceManager.Instance == null)
		{
			_logger.ZLogError($"GetPacketConfig: ResourceManager.Instance is null");
			return null;
		}

		Variant variant = ResourceManager.Instance.GetPacket(packetName);
		if (variant.VariantType == Variant.Type.Nil)
		{
			_logger.ZLogError($"GetPacketConfig: packet '{packetName}' not found (Nil variant)");
			return null;
		}

		GodotObject obj = variant.AsGodotObject();
		if (obj == null || !GodotObject.IsInstanceValid(obj))
		{
			_logger.ZLogError($"GetPacketConfig: packet '{packetName}' object is null or invalid");
			return null;
		}

		// A Resource of another type passes these checks, but the final cast then returns null
		// without logging.
		Resource resource = obj as Resource;
		if (resource == null)
		{
			_logger.ZLogError($"GetPacketConfig: packet '{packetName}' is not a Resource, type={obj.GetType().Name}");
			return null;
		}
		// The original is cached by name, and the caller receives a deep duplicate it may modify
		// freely.
		_packetConfigRefCache.TryAdd(packetName, resource as TowerDefensePacketConfig);
		Resource packetCopy = resource.Duplicate(true);
		if (packetCopy == null)
		{
			_logger.ZLogError($"GetPacketConfig: packet '{packetName}' Duplicate returned null");
			return null;
		}
		return packetCopy as TowerDefensePacketConfig;
	}
	public static TowerDefensePacketConfig GetPacketConfigReadOnly(string packetName)
	{
		// The stored object is returned without duplication, so edits to it reach everyone sharing
		// that resource.
		if (DropItemReward.TryCreatePacket(packetName, out TowerDefensePacketConfig dropItemPacket)) return dropItemPacket;
		Variant variant = ResourceManager.Instance.GetPacket(packetName);
		return variant.VariantType == Variant.Type.Nil ? null : (TowerDefensePacketConfig)variant.AsGodotObject();
	}

	/// <summary>
	/// The scene is loaded once on first use and kept in _towerDefenseInGamePacketShow.
	/// </summary>
	private static PackedScene TOWER_DEFENSE_IN_GAME_PACKET_SHOW =>
		_towerDefenseInGamePacketShow ??= GD.Load<PackedScene>("uid://bhqecss20rwpb");
	public static TowerDefenseInGamePacketShow CreatePacketShow(string packetName = "")
	{
		TowerDefensePacketConfig packetConfig = null;
		// With no name, the packet show is created without a config and Init is not called.
		if (packetName != "")
		{
			packetConfig = GetPacketConfig(packetName);
		};
		return CreatePacketShowWithConfig(packetConfig);
	}
	public static TowerDefenseInGamePacketShow CreatePacketShowWithConfig(TowerDefensePacketConfig config = null)
	{
		var packetShow = TOWER_DEFENSE_IN_GAME_PACKET_SHOW.Instantiate() as TowerDefenseInGamePacketShow;
		if (GodotObject.IsInstanceValid(config))
			packetShow.Init(config);
		return packetShow;
	}
	public TowerDefenseInGamePacketShow SpawnPacket(TowerDefensePacketConfig packetConfig, Vector2 pos, double aliveTime, bool isFall = false, bool useCost = false, bool useRandf = true, Vector2? velocityOverride = null)
	{
		return SpawnPacketCore(default, packetConfig, pos, aliveTime, isFall, useCost, useRandf, velocityOverride);
	}

	/// <summary>
	/// This overload returns null for an invalid account, while the first one passes default. In
	/// SpawnPacketCore an invalid id means no sun account is bound and drop items go to the local
	/// account.
	/// </summary>
	public TowerDefenseInGamePacketShow SpawnPacket(EconomyAccountId accountId, TowerDefensePacketConfig packetConfig, Vector2 pos, double aliveTime, bool isFall = false, bool useCost = false, bool useRandf = true, Vector2? velocityOverride = null)
	{
		if (!accountId.IsValid) return null;
		return SpawnPacketCore(accountId, packetConfig, pos, aliveTime, isFall, useCost, useRandf, velocityOverride);
	}

	private TowerDefenseInGamePacketShow SpawnPacketCore(EconomyAccountId accountId, TowerDefensePacketConfig packetConfig, Vector2 pos, double aliveTime, bool isFall, bool useCost, bool useRandf, Vector2? velocityOverride)
	{
		if (!GodotObject.IsInstanceValid(packetConfig))
			return null;
		// In multiplayer only the host spawns packets, and clients get null.
		if (Global.Instance.isMultiplayerMode && !MultiPlayerManager.Instance.isHost)
			return null;
		// The random target Y for falling packets lies between grid-begin Y + 200 and ground-down
		// minus grid-begin Y. For example, a begin Y of 100 and ground-down of 600 give 300 to
		// 500.
		double height = GD.RandRange(Instance.GetMapGridBeginPos().Y + 200, Instance.GetMapGroundDown() - Instance.GetMapGridBeginPos().Y);
		if (GodotObject.IsInstanceValid(packetConfig.dropItem))
		{
			// Drop items bypass the packet show. A falling one drifts down at 25 with no gravity
			// for height minus pos.Y, clamped at 0. Any other is launched with the override or a
			// random sideways speed and -300 upward under gravity 980. No node is returned.
			DropItemReward.Spawn(packetConfig.dropItem, packetConfig.dropAmount, accountId.IsValid ? accountId : EconomyAccountId.Local, pos, () => isFall ? new Vector2(0, 25) : velocityOverride ?? new Vector2(useRandf ? GD.RandRange(-80, 80) : 0, -300), isFall ? 0 : 980, isFall ? Math.Max(0, height - pos.Y) : 0);
			return null;
		}
		var packetShow = CreatePacketShow();
		// If binding the sun account fails, the new node is freed and null is returned.
		if (accountId.IsValid && !packetShow.TryBindSunAccount(accountId))
		{
			packetShow.QueueFree();
			return null;
		}
		packetShow.GlobalPosition = pos;
		Node2D node = GetCharacterNode();
		// Packets under the control's own character node are registered through AddDroppedPacket,
		// and any other parent just gets the node as a child.
		if (GodotObject.IsInstanceValid(currentControl) && node == currentControl.characterNode)
			currentControl.AddDroppedPacket(packetShow);
		else node.AddChild(packetShow);
		packetShow.Init(packetConfig);
		packetShow.onlyDraw = false;
		// useCost turns on both the cost display and the cost charge, and also sets start at once.
		packetShow.showCost = useCost;
		packetShow.useCost = useCost;
		packetShow.plantOnce = true;
		packetShow.StartInit();
		packetShow.alive = true;
		packetShow.aliveTime = aliveTime;
		packetShow.ZIndex = 1024;
		if (useCost) packetShow.start = true;

		// Movement runs before publishing, so the published velocities are the ones actually
		// applied.
		InitializeSpawnedPacketMovement(packetShow, isFall, height, useRandf, velocityOverride, out double velocityX, out double velocityY);

		BindSpawnedPacketPicker(packetShow);
		PublishSpawnedPacket(packetShow, packetConfig, pos, aliveTime, isFall, useCost, velocityX, velocityY, height);

		return packetShow;
	}

	/// <summary>
	/// A falling packet gets a tween on global_position:y to height, lasting (height minus this
	/// manager's global Y) / 25 seconds, e.g. 500 with a Y of 0 gives 20 seconds. The reported
	/// velocity stays (0,-300). Any other packet gets gravity 980 and the override velocity, or a
	/// random sideways speed, with a base upward speed of -300.
	/// </summary>
	private void InitializeSpawnedPacketMovement(
		TowerDefenseInGamePacketShow packet, bool isFall, double height,
		bool useRandf, Vector2? velocityOverride,
		out double velocityX, out double velocityY)
	{
		velocityX = 0d;
		velocityY = -300d;
		if (isFall)
		{
			packet.CreateTween().TweenProperty(packet, "global_position:y", height, (height - GlobalPosition.Y) / 25);
			return;
		}
		packet.height = 1;
		packet.moveComponent.gravity = 980;
		if (velocityOverride.HasValue)
		{
			velocityX = velocityOverride.Value.X;
			velocityY = velocityOverride.Value.Y;
		}
		else if (useRandf)
		{
			// Half the time the packet goes left at 50 to 80, and otherwise right at 30 to 80, so
			// a random launch never has zero sideways speed.
			if (GD.Randf() > 0.5) velocityX = GD.RandRange(-80d, -50d);
			else velocityX = GD.RandRange(30d, 80d);
		}
		packet.moveComponent.velocity = new Vector2((float)velocityX, (float)velocityY);
	}
}
