/*
 * Provides the manager's battle-time helpers for pausing and rewinding, seed bank and slot
 * lookups, a per-frame group cache, and creating coin and sun drops. It also sends host-side
 * multiplayer spawn messages for packets and characters. Pause and rewind flags are recomputed
 * from scene group membership and then read per character by IsCharacterClockPaused. A character
 * spawn reserves a sync id first, then waits on deferred calls until the node is ready, and only
 * then registers the character and sends it. Each sun drop type has two creators: a local
 * shared-replica one, and an account-owned one that can refuse and return null.
 */
using Godot;
using Microsoft.Extensions.Logging;
using DALVEVAN.ModEditor.ModSystem;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ZLogger;

public partial class TowerDefenseManager : Node2D
{
	internal static int DeathRecordCount => DeathHistory.Count;

	public CoinBank coinBank => _coinBank;

	/// <summary>
	/// Effect-immune characters are never paused. Zombies pause whenever pauseZombie is set. With
	/// only pausePlantCamp set, a plant or zombie pauses only if its camp is PLANT, so a plant-camp
	/// zombie pauses but a zombie-camp plant does not.
	/// </summary>
	public bool IsCharacterClockPaused(TowerDefenseCharacter character)
	{
		if (character.IsEffectImmune) return false;

		return (pauseZombie && character is TowerDefenseZombie) ||
			   (pausePlantCamp && (character is TowerDefensePlant || character is TowerDefenseZombie) && character.camp == TowerDefenseEnum.CHARACTER_CAMP.PLANT);
	}

	/// <summary>
	/// Adds a handler on every call, so binding the same packet twice makes PickPacket run twice
	/// per press. With no pick control the packet stays unbound.
	/// </summary>
	private void BindSpawnedPacketPicker(TowerDefenseInGamePacketShow packet)
	{
		PacketPickControl packetPickControl = Instance.GetPacketPickControl();
		if (packetPickControl != null)
			packet.OnPressed += packetPickControl.PickPacket;
	}

	/// <summary>
	/// Only the multiplayer host publishes. The sync id is stored both as node meta
	/// "packet_sync_id" and in the control's registry before the message is sent, so later messages
	/// carrying that id can be matched back to this node.
	/// </summary>
	private void PublishSpawnedPacket(TowerDefenseInGamePacketShow packet, TowerDefensePacketConfig packetConfig, Vector2 pos, double aliveTime, bool isFall, bool useCost, double velocityX, double velocityY, double height)
	{
		if (!Global.Instance.isMultiplayerMode || !MultiPlayerManager.Instance.isHost)
			return;

		TowerDefenseControlNew control = Instance.currentControl;
		if (!GodotObject.IsInstanceValid(control))
			return;

		int syncId = control.GetNextPacketSyncId();
		packet.SetMeta((StringName)"packet_sync_id", (Variant)syncId);
		control.RegisterSyncPacket(syncId, packet);
		// Velocity and height are narrowed from double to float for the message.
		MultiPlayerManager.Instance.SendPacketSpawn(syncId, packetConfig.saveKey, pos.X, pos.Y, aliveTime, isFall, useCost, (float)velocityX, (float)velocityY, packet.ZIndex, (float)height, packetConfig, packet.SunAccountId);
	}

	/// <summary>
	/// Returns null when there is no control, the control has been freed, or the portal feature is
	/// missing or of another type. The portal wrappers below rely on this through ?. and become
	/// no-ops.
	/// </summary>
	public TowerDefenseBattleFeaturePortal GetPortalFeature()
	{
		return currentControl is { } control
			&& GodotObject.IsInstanceValid(control)
			&& control.GetFeature(FeatureName_Portal) is TowerDefenseBattleFeaturePortal portal
			? portal
			: null;
	}
	public void PortalCreate(string shape, Vector4I posRange, double changeTime = 0)
	{
		GetPortalFeature()?.PortalCreate(shape, posRange, changeTime);
	}

	/// <summary>
	/// Kept under this spelling as a forwarder to PortalCreate and hidden from editor browsing. The
	/// same applies to ProtalChangePos below.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	public void ProtalCreate(string shape, Vector4I posRange, double changeTime = 0) => PortalCreate(shape, posRange, changeTime);
	public void PortalChangePos()
	{
		GetPortalFeature()?.PortalChangePos();
	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public void ProtalChangePos() => PortalChangePos();
	/// <summary>
	/// Returns null without logging when the name is empty or unknown or the resource is freed.
	/// Only a missing ResourceManager is logged.
	/// </summary>
	public static TowerDefenseProjectileConfig GetProjectileConfig(string projectileName)
	{
		if (ResourceManager.Instance == null)
		{
			_logger.ZLogError($"GetProjectileConfig: ResourceManager.Instance is null");
			return null;
		}
		if (string.IsNullOrEmpty(projectileName) || !ResourceManager.Instance.PROJECTILE_CONFIG.ContainsKey(projectileName))
			return null;

		Resource projectileResource = ResourceManager.Instance.PROJECTILE_CONFIG[projectileName];
		if (projectileResource == null || !GodotObject.IsInstanceValid(projectileResource))
			return null;

		// The cache entry is written only the first time a name resolves. It holds the as-cast
		// result, which is null if the resource is some other type. The return value comes from
		// the resource itself, not from the cache.
		if (!_projectileConfigRefCache.ContainsKey(projectileName))
			_projectileConfigRefCache[projectileName] = projectileResource as TowerDefenseProjectileConfig;
		return projectileResource as TowerDefenseProjectileConfig;
	}

	public Godot.Collections.Array<TowerDefenseCharacter> _GetCleanCharacters()
	{
		return characterRegistry.GetCleanCharacters();
	}

	/// <summary>
	/// Caches each group's node list for one physics frame. The first call in a new frame clears
	/// every entry, and each group is then queried from the tree at most once that frame. Nodes
	/// added or removed later in the same frame are not seen, and every caller in that frame
	/// receives the same Array instance.
	/// </summary>
	public Godot.Collections.Array _GetNodesInGroupCached(string groupName)
	{
		long currentFrame = (long)Engine.GetPhysicsFrames();
		if (currentFrame != _groupCacheFrame)
		{
			_groupCacheFrame = currentFrame;
			_groupCache.Clear();
		}

		if (!_groupCache.TryGetValue(groupName, out var cached))
		{
			cached = new Godot.Collections.Array();
			foreach (Node node in GetTree().GetNodesInGroup(groupName))
			{
				cached.Add(node);
			}
			_groupCache[groupName] = cached;
		}
		return cached;
	}

	internal void RefreshApplePauseEffects()
	{
		// Any node in the group switches the effect on, so the flags stay set until the last such
		// node leaves and this runs again.
		pauseZombie = GetTree().GetNodeCountInGroup("ApplePause") > 0;
		pausePlantCamp = GetTree().GetNodeCountInGroup("ApplePauseHypnoses") > 0;
		// Packets pause whenever either character pause is active.
		pausePacket = pauseZombie || pausePlantCamp;
	}

	internal void RefreshAppleRewindEffects()
	{
		// Forward wins over back. If nodes are in both AppleForward and AppleBack, the back flags
		// come out false. They are true only when forward is off and AppleBack has members.
		forwardZombie = forwardPacket = GetTree().GetNodeCountInGroup("AppleForward") > 0;
		backZombie = backPacket = !forwardZombie && GetTree().GetNodeCountInGroup("AppleBack") > 0;
	}

	public TowerDefenseBattleFeatureSeedBank GetSeedBankFeature()
	{
		return currentControl?.GetFeature(FeatureName_SeedBank) as TowerDefenseBattleFeatureSeedBank;
	}

	/// <summary>
	/// Resolution order is a valid seed bank feature config, then the level config's method, then
	/// NOONE when no level config is loaded.
	/// </summary>
	public TowerDefenseEnum.LEVEL_SEEDBANK_METHOD GetCurrentPacketBankMethod()
	{
		TowerDefenseBattleFeatureSeedBank seedBank = GetSeedBankFeature();
		if (GodotObject.IsInstanceValid(seedBank?.config))
			return seedBank.config.method;
		return currentLevelConfig is TowerDefenseLevelConfig levelConfig
			? levelConfig.packetBankMethod
			: TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.NOONE;
	}

	public TowerDefenseInGameSeedBank GetSeedBank()
	{
		return GetSeedBankFeature()?.seedBank;
	}

	/// <summary>
	/// With a control present, this returns the control's own list, so edits reach the control.
	/// Otherwise it returns a fresh empty list on each call, and anything added to it is lost.
	/// </summary>
	public static List<TowerDefensePacketChangeCost> GetChangeCostList()
	{
		if (Instance == null)
			return new List<TowerDefensePacketChangeCost>();
		TowerDefenseControlNew control = Instance.currentControl;
		if (control != null)
			return control.changeCostList;
		return new List<TowerDefensePacketChangeCost>();
	}

	/// <summary>
	/// Returns false when no control exists. Otherwise the control decides the result;
	/// ChangeCostRemove below behaves the same way.
	/// </summary>
	public bool ChangeCostAdd(TowerDefensePacketChangeCost changeCost)
	{
		TowerDefenseControlNew control = currentControl;
		return control != null && control.ChangeCostAdd(changeCost);
	}

	public bool ChangeCostRemove(TowerDefensePacketChangeCost changeCost)
	{
		TowerDefenseControlNew control = currentControl;
		return control != null && control.ChangeCostRemove(changeCost);
	}

	public int GetPacketSlotNum()
	{
		return GetPacketSlotNum(null);
	}

	/// <summary>
	/// Starts at 7 slots and adds one for each consecutive unlocked save feature PacketSlot8
	/// through PacketSlot16, stopping at the first locked one. For example, 8 and 9 unlocked with
	/// 10 locked gives 9, while 8 locked and 9 unlocked gives 7. The base count therefore ranges
	/// from 7 to 16 before ResolveSlotCount adjusts it.
	/// </summary>
	public int GetPacketSlotNum(TowerDefenseLevelSeedBankConfig slotConfig)
	{
		int packetSlotNum = 7;
		for (int i = 8; i < 17; i++)
		{
			if (GameSaveManager.Instance.GetFeatureValue("PacketSlot" + i) > 0)
				packetSlotNum++;
			else
			{
				break;
			}
		}

		// An explicit slotConfig overrides the seed bank feature's config, and the level config
		// fills in whatever both leave null. The limit falls back to -1 when nothing provides one.
		TowerDefenseLevelSeedBankConfig resolvedConfig = slotConfig ?? GetSeedBankFeature()?.config;
		var levelConfig = currentLevelConfig as TowerDefenseLevelConfig;
		TowerDefenseEnum.LEVEL_SEEDBANK_METHOD method =
			resolvedConfig?.method ?? levelConfig?.packetBankMethod ?? TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.NOONE;
		int choosePacketLimit = resolvedConfig?.choosePacketLimit ?? levelConfig?.choosePacketLimit ?? -1;
		packetSlotNum = TowerDefenseLevelSeedBankConfig.ResolveSlotCount(packetSlotNum, method, choosePacketLimit);
		// Caches the result in seedbankPacketMax as a side effect, so every call, including the
		// overload with no arguments, refreshes that field.
		seedbankPacketMax = packetSlotNum;
		return packetSlotNum;
	}

	/// <summary>
	/// Silently does nothing when there is no valid seed bank, the name is blank, or no config
	/// exists for the name.
	/// </summary>
	public void AddPacket(string packetName, TowerDefensePacketOverride override_ = null)
	{
		TowerDefenseInGameSeedBank seedBank = GetSeedBank();
		if (!GodotObject.IsInstanceValid(seedBank) || string.IsNullOrWhiteSpace(packetName))
			return;

		TowerDefensePacketConfig packetConfig = GetPacketConfig(packetName);
		if (packetConfig == null)
			return;

		if (GodotObject.IsInstanceValid(override_))
		{
			// The override is set on the object returned by CreateSpawnRuntimeCopy, not on the
			// config returned by GetPacketConfig. If that object is invalid, no packet is added.
			packetConfig = packetConfig.CreateSpawnRuntimeCopy();
			if (!GodotObject.IsInstanceValid(packetConfig))
				return;

			packetConfig._override = override_;
		}

		seedBank.AddPacket(packetConfig, true);
	}

	/// <summary>
	/// Returns a new empty array when no seed bank exists, so callers can iterate without a null
	/// check.
	/// </summary>
	public Godot.Collections.Array<TowerDefenseInGamePacketShow> GetSeedBankList()
	{
		TowerDefenseInGameSeedBank seedBank = GetSeedBank();
		return GodotObject.IsInstanceValid(seedBank) ? seedBank.packetList : new Godot.Collections.Array<TowerDefenseInGamePacketShow>();
	}

	public static ShovelConfig GetShovel(string shovelName)
	{
		return (ShovelConfig)ResourceManager.Instance.SHOVELS[shovelName];
	}

	/// <summary>
	/// Returns only the shovel names, meaning the dictionary keys, each wrapped as a Variant. Use
	/// GetShovel to reach a config.
	/// </summary>
	public static Godot.Collections.Array GetShovelList()
	{
		var shovelNames = new List<Variant>();
		foreach (String i in ResourceManager.Instance.SHOVELS.Keys)
		{
			shovelNames.Add(i);
		}
		var shovelList = new Godot.Collections.Array();
		foreach (var i in shovelNames)
		{
			shovelList.Add(i);
		}
		return shovelList;
	}

	//掉落黄币
	public async void YBCreate(Vector2 pos, int num, double height = 0, Vector2 velocity = default, double gravity = 0, bool _collect = false)
	{
		// Splits num greedily into 1000, then 50, then 10 denominations, and drops the remainder
		// below 10. For example, 1075 yields one COIN_YB2, one COIN_YB1 and two COIN_TQ, and the
		// leftover 5 produces nothing. Each coin is followed by a 0.1 second wait, so those four
		// coins take about 0.4 seconds. Being async void, the method returns to its caller at the
		// first wait while the drops continue.
		Node2D characterNode = GetCharacterNode();

		while (num >= 1000)
		{
			var coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_YB2, pos, height, velocity, gravity);
			//设置掉落金币的落点竖坐标"200"，让金币能滚一段时间
			coin.gridPos = new Vector2I(coin.gridPos.X, 200);
			coin.Reparent(characterNode, false); //添加为设卡的子节点
			if (_collect)
			{
				//收集金币
				coin.Collection();
			}
			//减去对应量的累计费用
			num -= 1000;
			// 等待0.1秒后再掉落另外的金币，以免卡顿
			await ToSignal(GetTree().CreateTimer(0.1, false), SceneTreeTimer.SignalName.Timeout);
		}

		while (num >= 50)
		{
			var coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_YB1, pos, height, velocity, gravity);
			//设置掉落金币的落点竖坐标"200"，让金币能滚一段时间
			coin.gridPos = new Vector2I(coin.gridPos.X, 200);
			coin.Reparent(characterNode, false); //添加为设卡的子节点
			if (_collect)
			{
				//收集金币
				coin.Collection();
			}
			num -= 50;
			// The timer is created with processAlways false, so the spacing between drops stops
			// while the scene tree is paused.
			await ToSignal(GetTree().CreateTimer(0.1, false), SceneTreeTimer.SignalName.Timeout);
		}

		while (num >= 10)
		{
			var coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_TQ, pos, height, velocity, gravity);
			//设置掉落金币的落点竖坐标"200"，让金币能滚一段时间
			coin.gridPos = new Vector2I(coin.gridPos.X, 200);
			coin.Reparent(characterNode, false); //添加为设卡的子节点
			if (_collect)
			{
				//收集金币
				coin.Collection();
			}
			num -= 10;
			await ToSignal(GetTree().CreateTimer(0.1, false), SceneTreeTimer.SignalName.Timeout);
		}
	}

	/// <summary>
	/// True in single player, or for the host in multiplayer.
	/// </summary>
	public static bool HasGameplayAuthority => !Global.IsMultiplayerMode || MultiPlayerManager.IsHost;

	/// <summary>
	/// Returns -1 when publishing cannot start. Otherwise the sync id is reserved and returned at
	/// once, even though the broadcast may happen on a later deferred call or not at all if the
	/// character never becomes ready.
	/// </summary>
	public static int PublishSpawnedCharacter(string packetName, TowerDefenseCharacter character, bool useCreate = false, double riseDuration = 0, bool walkAfterSpawn = false, string sizeVal = "", Godot.Collections.Dictionary spawnState = null)
	{
		if (!CanBeginSpawnedCharacterPublish(packetName, character, out TowerDefenseControlNew control))
			return -1;

		int syncId = control.GetNextSyncId();
		// A retry budget of 3 allows the immediate attempt plus up to three deferred ones.
		PublishSpawnedCharacterWhenReady(packetName, character, control, syncId, useCreate, riseDuration, walkAfterSpawn, sizeVal, spawnState, 3);
		return syncId;
	}

	/// <summary>
	/// Takes a snapshot of the character at broadcast time. The hitpoint scale and X scale default
	/// to 1 when instance or transformPoint is invalid.
	/// </summary>
	private static void BroadcastSpawnedCharacter(string packetName, TowerDefenseCharacter character, TowerDefenseControlNew control, int syncId, bool useCreate, double riseDuration, bool walkAfterSpawn, string sizeVal, Godot.Collections.Dictionary spawnState)
	{
		var hypnoScale = GodotObject.IsInstanceValid(character.instance) ? character.instance.hitpointScale : 1;
		var baseScaleX = GodotObject.IsInstanceValid(character.transformPoint) ? character.transformPoint.Scale.X : 1;
		// spawn_scale_y is sent only when the Y scale differs from the X scale. A dictionary is
		// created if the caller passed none.
		if (GodotObject.IsInstanceValid(character.transformPoint) && character.transformPoint.Scale.Y != baseScaleX)
		{
			spawnState ??= new Godot.Collections.Dictionary();
			spawnState["spawn_scale_y"] = character.transformPoint.Scale.Y;
		}
		// The sleep, wake and invisibility values are refreshed only when the caller already
		// supplied a spawn_sleep key. Otherwise none of them are sent.
		if (spawnState?.ContainsKey("spawn_sleep") == true && GodotObject.IsInstanceValid(character.instance))
		{
			spawnState["spawn_sleep"] = character.instance.sleep;
			spawnState["spawn_wake_up"] = character.instance.wakeUp;
			spawnState["spawn_invisible"] = character.invisible;
		}
		var snapshotHypnoses = GodotObject.IsInstanceValid(character.instance) && character.instance.hypnoses;
		// The hypnoses flag is true if either the live instance or the caller's spawn_state says
		// so.
		snapshotHypnoses = snapshotHypnoses || (spawnState?.GetValueOrDefault("hypnoses", false).AsBool() ?? false);
		string economyOwnerAccountId = character.EconomyOwnerAccountId.ToString();
		Vector2 logicalPosition = character.GetLogicalGlobalPosition();
		// Registration comes before the send, so the host already knows this sync id when the
		// message goes out.
		control.RegisterSyncCharacter(syncId, character);
		MultiPlayerManager.Instance.SendSpawnCharacterAt(
			packetName,
			character.gridPos.X,
			character.gridPos.Y,
			syncId,
			hypnoScale,
			baseScaleX,
			snapshotHypnoses,
			riseDuration,
			useCreate,
			logicalPosition.X,
			logicalPosition.Y,
			walkAfterSpawn,
			character.groundHeight,
			sizeVal,
			spawnState,
			economyOwnerAccountId);
	}

	private static bool CanBeginSpawnedCharacterPublish(string packetName, TowerDefenseCharacter character, out TowerDefenseControlNew control)
	{
		// The out parameter is assigned before any early return, as C# requires on every path.
		control = CurrentControl;
		if (!Global.IsMultiplayerMode || !MultiPlayerManager.IsHost)
			return false;
		if (string.IsNullOrEmpty(packetName)
			|| !GodotObject.IsInstanceValid(character)
			|| !GodotObject.IsInstanceValid(control)
			|| !GodotObject.IsInstanceValid(MultiPlayerManager.Instance))
			return false;
		return true;
	}

	/// <summary>
	/// Called again on each deferred retry. Besides the host checks, it abandons the publish if the
	/// active control has changed since the id was reserved, or if the character is already queued
	/// for deletion.
	/// </summary>
	private static bool CanContinueSpawnedCharacterPublish(TowerDefenseCharacter character, TowerDefenseControlNew control)
	{
		if (!Global.IsMultiplayerMode || !MultiPlayerManager.IsHost)
			return false;
		if (!GodotObject.IsInstanceValid(control) || control != CurrentControl)
			return false;
		if (!GodotObject.IsInstanceValid(character) || character.IsQueuedForDeletion())
			return false;
		return GodotObject.IsInstanceValid(MultiPlayerManager.Instance);
	}

	private static void PublishSpawnedCharacterWhenReady(
		string packetName,
		TowerDefenseCharacter character,
		TowerDefenseControlNew control,
		int syncId,
		bool useCreate,
		double riseDuration,
		bool walkAfterSpawn,
		string sizeVal,
		Godot.Collections.Dictionary spawnState,
		int readyRetries)
	{
		if (!CanContinueSpawnedCharacterPublish(character, control))
			return;

		// A node that is not yet ready is retried on a deferred call instead of being broadcast
		// with incomplete state.
		if (!character.IsNodeReady())
		{
			DeferSpawnedCharacterPublish(packetName, character, control, syncId, useCreate, riseDuration, walkAfterSpawn, sizeVal, spawnState, readyRetries);
			return;
		}

		BroadcastSpawnedCharacter(packetName, character, control, syncId, useCreate, riseDuration, walkAfterSpawn, sizeVal, spawnState);
	}

	private static void DeferSpawnedCharacterPublish(
		string packetName,
		TowerDefenseCharacter character,
		TowerDefenseControlNew control,
		int syncId,
		bool useCreate,
		double riseDuration,
		bool walkAfterSpawn,
		string sizeVal,
		Godot.Collections.Dictionary spawnState,
		int readyRetries)
	{
		// When the budget is used up, the publish is dropped without any message. Tracing from
		// PublishSpawnedCharacter, the budget goes 3, 2, 1, 0 across the attempts, and the attempt
		// that arrives with 0 is the last.
		if (readyRetries <= 0)
			return;

		// CallDeferred runs the retry during idle time later in the current frame, giving the node
		// a chance to finish entering the tree.
		Callable.From(() => PublishSpawnedCharacterWhenReady(
			packetName,
			character,
			control,
			syncId,
			useCreate,
			riseDuration,
			walkAfterSpawn,
			sizeVal,
			spawnState,
			readyRetries - 1)).CallDeferred();
	}

	//掉落福袋
	public void LuckyBagCreate(Vector2 pos, double height = 0, Vector2 velocity = default, double gravity = 0)
	{
		// Creates a single drop with the same landing row 200 and reparenting as the coins, but
		// with no collect option.
		var characterNode = GetCharacterNode();
		var coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_LUCKY_BAG, pos, height, velocity, gravity);
		//设置掉落金币的落点竖坐标"200"，让金币能滚一段时间
		coin.gridPos = new Vector2I(coin.gridPos.X, 200);
		coin.Reparent(characterNode, false); //添加为设卡的子节点
	}

	//掉落金碎片
	public void GoldShardCreate(Vector2 pos, double height = 0, Vector2 velocity = default, double gravity = 0)
	{
		// Same single-drop path as LuckyBagCreate, using the gold shard object.
		Node2D characterNode = GetCharacterNode();
		var coin = Instance.FallingObjectItemCreate(ObjectManagerConfig.OBJECT.COIN_GOLD_SHARD, pos, height, velocity, gravity);
		//设置掉落金币的落点竖坐标"200"，让金币能滚一段时间
		coin.gridPos = new Vector2I(coin.gridPos.X, 200);
		coin.Reparent(characterNode, false); //添加为设卡的子节点
	}

	/// <summary>
	/// This overload always credits EconomyAccountId.Local under the LegacySharedReplica policy.
	/// Gravity defaults to 980, and a moveStopTime of -1 is passed through unchanged.
	/// </summary>
	public TowerDefenseSunBase JalapenoSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_JALAPENO,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// The account overload returns null without creating anything when
	/// CanCreateAccountOwnedSunDrop rejects the account. Otherwise it creates the drop as
	/// AccountOwned.
	/// </summary>
	public TowerDefenseSunBase JalapenoSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_JALAPENO,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Same local versus account pairing as the jalapeno creators, for SUN_DOOM.
	/// </summary>
	public TowerDefenseSunBase DoomSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_DOOM,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	public TowerDefenseSunBase DoomSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_DOOM,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Same pairing, for SUN_ICE.
	/// </summary>
	public TowerDefenseSunBase IceSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_ICE,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	public TowerDefenseSunBase IceSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_ICE,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Same pairing, for SUN_BRAIN.
	/// </summary>
	public TowerDefenseSunBase BrainSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_BRAIN,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	public TowerDefenseSunBase BrainSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_BRAIN,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Same pairing, for SUN_QX.
	/// </summary>
	public TowerDefenseSunBase QXSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_QX,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	public TowerDefenseSunBase QXSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_QX,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Same pairing, for SUN_MAGIC.
	/// </summary>
	public TowerDefenseSunBase MagicSunCreate(Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_MAGIC,
			EconomyAccountId.Local,
			SunDropOwnershipPolicy.LegacySharedReplica,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	public TowerDefenseSunBase MagicSunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod = TowerDefenseEnum.SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
	{
		if (!CanCreateAccountOwnedSunDrop(accountId))
			return null;

		return CreateSunDrop(
			ObjectManagerConfig.OBJECT.SUN_MAGIC,
			accountId,
			SunDropOwnershipPolicy.AccountOwned,
			pos,
			sunNum,
			movingMethod,
			height,
			velocity,
			gravity,
			moveStopTime);
	}

	/// <summary>
	/// Maps a sky type string, matched exactly and case-sensitively, to the account-owned creators,
	/// with "Magic" and "MagicSun" treated alike. Returns null if the manager instance is invalid.
	/// </summary>
	public static TowerDefenseSunBase CreateSunLikeSkyDrop(EconomyAccountId accountId, Vector2 pos, long sunNum, string skyType, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod, bool zombieCamp)
	{
		var manager = TowerDefenseManager.Instance;
		if (!GodotObject.IsInstanceValid(manager))
			return null;
		switch (skyType)
		{
			case "Jala":
				return ApplyZombieCamp(manager.JalapenoSunCreate(accountId, pos, sunNum, movingMethod), zombieCamp);
			case "Magic":
			case "MagicSun":
				return ApplyZombieCamp(manager.MagicSunCreate(accountId, pos, sunNum, movingMethod), zombieCamp);
			case "Doom":
				return ApplyZombieCamp(manager.DoomSunCreate(accountId, pos, sunNum, movingMethod), zombieCamp);
			case "Ice":
				return ApplyZombieCamp(manager.IceSunCreate(accountId, pos, sunNum, movingMethod), zombieCamp);
			case "QX":
				return ApplyZombieCamp(manager.QXSunCreate(accountId, pos, sunNum, movingMethod), zombieCamp);
			// Brain drops, and the fallback Brain or plain sun drops below, are returned without
			// passing through ApplyZombieCamp.
			case "Brain":
				return manager.BrainSunCreate(accountId, pos, sunNum, movingMethod);
			default:
				// Any unrecognized type becomes a brain sun for the zombie camp and a plain
				// SunCreate drop otherwise.
				return zombieCamp
					? manager.BrainSunCreate(accountId, pos, sunNum, movingMethod)
					: manager.SunCreate(accountId, pos, sunNum, movingMethod);
		}
	}
}
