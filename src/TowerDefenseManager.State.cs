/*
 * Battle state of the manager and the character queries built on it. Camp, type and name queries
 * filter the registry's clean list through CollectCharacters, and line queries read its per-line
 * lists. With clean set, both kinds also drop characters flagged die or isDestroy. Both SunCreate
 * overloads go through CreateNormalSun, which adds, places, initialises and then publishes the
 * sun.
 */
using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;

public partial class TowerDefenseManager : Node2D
{
	public TowerDefenseControlNew currentControl;
	public TowerDefenseLevelBaseConfig currentLevelConfig;
	/// <summary>
	/// Every character query below calls this without a null check, so it must be set before any of
	/// them is used.
	/// </summary>
	public TowerDefenseBattleCharacterRegistry characterRegistry;
	public TargetSystem targetSystem;
	public DamagePipeline damagePipeline;
	public BattleEventBus eventBus;
	private CoinBank _coinBank;

	// Grid metrics cached by RefreshMapGridMetrics.
	public Vector2 gridSize = new(80, 98);
	public Vector2 gridBeginPos;
	public Vector2I gridNum = new(25, 25);

	// Apple pause and rewind flags, refreshed from the Apple groups.
	public bool pauseZombie;
	public bool pausePlantCamp;
	public bool pausePacket;
	public bool forwardZombie;
	public bool forwardPacket;
	public bool backZombie;
	public bool backPacket;

	private FallingObjectReplicationCapture _activeFallingObjectReplicationCapture;

	/// <summary>
	/// These are static, so every manager instance shares them.
	/// </summary>
	private static PackedScene _towerDefenseZombieBungiSpawn;
	private static PackedScene _towerDefenseEffectParticlesOnce;
	private static PackedScene _towerDefenseEffectSpriteOnce;
	private static PackedScene _towerDefenseInGamePacketShow;
	private static PackedScene _towerDefenseSun;
	private static PackedScene _towerDefenseBrainSun;
	private static FallingObjectConfig _zombieDeathFallingObject;

	/// <summary>
	/// Seconds the current battle has run; 0 without a battle.
	/// </summary>
	public double runGameTime => IsInstanceValid(currentControl) ? currentControl.runGameTime : 0;

	/// <summary>
	/// The registry takes line before checkLine, the reverse of this method's parameter order.
	/// </summary>
	public List<TowerDefenseCharacter> GetCharactersIntersectingRect(Rect2 checkRect, bool checkLine = false, int line = 0) =>
		characterRegistry.GetCharactersIntersectingRectList(checkRect, line, checkLine);

	/// <summary>
	/// Every registered character of another camp; with clean, only those still alive.
	/// </summary>
	public Godot.Collections.Array GetCampTarget(CHARACTER_CAMP camp, bool clean = true) => CollectCharacters(c => c.camp != camp, clean);

	/// <summary>
	/// With hitBoxOnly, only characters whose hit box is enabled are kept.
	/// </summary>
	public Godot.Collections.Array GetCampFriendly(CHARACTER_CAMP camp, bool clean = true, bool hitBoxOnly = false) =>
		CollectCharacters(c => c.camp == camp && (!hitBoxOnly || c.IsHitBoxEnabled), clean);

	/// <summary>
	/// This matches by type, so zombies of any camp are included.
	/// </summary>
	public Godot.Collections.Array GetZombie() => CollectCharacters(c => c is TowerDefenseZombie, true);

	/// <summary>
	/// A character without a config matches only a null name.
	/// </summary>
	public Godot.Collections.Array GetCharacterFromName(string characterName) => CollectCharacters(c => c.config?.name == characterName, true);

	/// <summary>
	/// The result is a new list, so callers may change it without touching the registry.
	/// </summary>
	public List<TowerDefenseCharacter> GetCharacterLineList(int line, bool clean = true)
	{
		var result = new List<TowerDefenseCharacter>();
		foreach (var character in characterRegistry.GetCharactersForLineList(line))
		{
			if (!clean || !(character.die || character.isDestroy)) result.Add(character);
		}
		return result;
	}

	/// <summary>
	/// This walks the registry's clean list in its own order and applies the clean filter before
	/// the match.
	/// </summary>
	private Godot.Collections.Array CollectCharacters(System.Func<TowerDefenseCharacter, bool> match, bool clean)
	{
		var result = new Godot.Collections.Array();
		foreach (var character in characterRegistry.GetCleanCharactersList())
		{
			if ((!clean || !(character.die || character.isDestroy)) && match(character)) result.Add(character);
		}
		return result;
	}

	public TowerDefenseBattleFeatureConveyorBelt GetConveyorBeltFeature() =>
		currentControl?.GetFeature(FeatureName_ConveyorBelt) as TowerDefenseBattleFeatureConveyorBelt;

	public int GetEffectCount() => GetTree().GetNodeCountInGroup("Effect");

	/// <summary>
	/// Counted once per physics frame through the group cache.
	/// </summary>
	public int GetEffectCountForPhysicsFrame(ulong physicsFrame) => _GetNodesInGroupCached("Effect").Count;

	/// <summary>
	/// A normal sun for the local account, shared by every peer.
	/// </summary>
	public TowerDefenseSunBase SunCreate(Vector2 pos, long sunNum, SUN_MOVING_METHOD movingMethod = SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1) =>
		CreateNormalSun(EconomyAccountId.Local, SunDropOwnershipPolicy.LegacySharedReplica, pos, sunNum, movingMethod, height, velocity, gravity, moveStopTime);

	/// <summary>
	/// Returns null when the account may not own a sun drop; otherwise the sun belongs to that
	/// account.
	/// </summary>
	public TowerDefenseSunBase SunCreate(EconomyAccountId accountId, Vector2 pos, long sunNum, SUN_MOVING_METHOD movingMethod = SUN_MOVING_METHOD.LAND, double height = 0, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1) =>
		CanCreateAccountOwnedSunDrop(accountId)
			? CreateNormalSun(accountId, SunDropOwnershipPolicy.AccountOwned, pos, sunNum, movingMethod, height, velocity, gravity, moveStopTime)
			: null;

	private TowerDefenseSunBase CreateNormalSun(EconomyAccountId accountId, SunDropOwnershipPolicy policy, Vector2 pos, long sunNum, SUN_MOVING_METHOD movingMethod, double height, Vector2 velocity, double gravity, double moveStopTime)
	{
		Node2D characterNode = GetCharacterNode();
		// Returns null when there is no valid character node or sun drops cannot be created here.
		if (!IsInstanceValid(characterNode) || !CanCreateSunDropHere()) return null;
		// Same launch as the pooled drops when no velocity is given.
		if (velocity == default)
		{
			// A zero velocity counts as unset, so a caller that passes Vector2.Zero also gets the
			// random launch. For example, a range of (-50, 50) would give an X between those
			// values and a Y of -280, which is upward.
			var range = ResourceSpawnComponentDefinition.DefaultRandomVelocityXRange;
			velocity = new Vector2((float)GD.RandRange(range.X, range.Y), -280);
		}
		var sun = TOWER_DEFENSE_SUN.Instantiate<TowerDefenseSunBase>();
		// The sun is added under the character node before it is placed, so its global position is
		// set against that parent's transform.
		characterNode.AddChild(sun);
		sun.GlobalPosition = pos;
		sun.InitAttributed(accountId, policy, sunNum, movingMethod, height, velocity, gravity, moveStopTime, default);
		// The sun is published only after InitAttributed, so it is shared with its account, amount
		// and motion already set.
		PublishSunDrop(sun);
		return sun;
	}
}
