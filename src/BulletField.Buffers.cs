/*
 * Declares BulletField's storage: arrays indexed by bullet slot and sized once to Capacity, plus
 * dictionaries, caches and scratch lists for row buckets, collision queries, map snapshots, and
 * atlas and mesh drawing. InitializeWorkerPool creates the worker pool lazily and
 * DisposeWorkerPool drops it, and the two Run helpers need it to exist. ClearRuntimeCaches empties
 * the caches keyed by config, including the behaviour programs, so a config seen before is
 * compiled again on its next spawn. TeleportBullet keeps a slot's lane and its row bucket in step.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class BulletField : Node2D
{
	// Slot storage: one entry per bullet index, sized once to Capacity.
	private readonly BulletData[] _data = new BulletData[Capacity];
	private readonly int[] _freeList = new int[Capacity];
	private readonly int[] _activeIndices = new int[Capacity];
	private readonly int[] _activeSlots = new int[Capacity];
	private readonly byte[] _gridRefreshPhases = new byte[Capacity];
	private readonly double[] _shooterGroundBlockHeights = new double[Capacity];
	private readonly byte[] _parallelMotionResults = new byte[Capacity];
	private readonly int[] _animMeshShadowCandidateIndices = new int[Capacity];

	// Remembered pierce targets: three inline tiers of 8 ids per slot before the heap set.
	private readonly byte[] _penetrationInlineTargetCounts = new byte[Capacity];
	private readonly byte[] _penetrationSecondaryTargetCounts = new byte[Capacity];
	private readonly byte[] _penetrationTertiaryTargetCounts = new byte[Capacity];
	/// <summary>
	/// Each id array has room for Capacity times its tier's capacity, and each tier keeps one count
	/// byte per slot.
	/// </summary>
	private readonly ulong[] _penetrationInlineTargetIds = new ulong[Capacity * PenetrationInlineTargetCapacity];
	private readonly ulong[] _penetrationSecondaryTargetIds = new ulong[Capacity * PenetrationSecondaryTargetCapacity];
	private readonly ulong[] _penetrationTertiaryTargetIds = new ulong[Capacity * PenetrationTertiaryTargetCapacity];
	private readonly HashSet<ulong> _penetratingTargetIdsThisFrame = new(PenetrationCurrentTargetInlineCapacity);
	private readonly HashSet<ulong> _penetratingOverflowTargetIdsThisFrame = new();
	private readonly List<ulong> _penetratingTargetIdsToRemove = new();

	// Source-despawn request frames; depth -1 means no frame is open.
	private bool[] _sourceDespawnRequests = new bool[4];
	private int _sourceDespawnRequestDepth = -1;

	/// <summary>
	/// Row number to the slot indices in that row, kept up by AddToRowBucket and
	/// RemoveFromRowBucket.
	/// </summary>
	private readonly Dictionary<int, List<int>> _rowBuckets = new();
	private readonly Dictionary<TowerDefenseEnum.CHARACTER_CAMP, ulong> _gameplayRetirementFrames = new();
	private readonly Dictionary<int, Variant> _eventMetadataByIndex = new();
	private readonly Dictionary<int, BulletFieldStoredProjectile[]> _eventProjectilesByIndex = new();
	private readonly List<DurabilitySweepCandidate> _durabilitySweepCandidates = new();
	private readonly Dictionary<TowerDefenseProjectileConfig, PreparedProjectileChange> _preparedProjectileChanges = new();

	// Collision candidate and overlap caches, reset every frame.
	private readonly List<TowerDefenseCharacter> _collisionCandidates = new();
	private readonly List<TowerDefenseCharacter> _collisionOverlapScratch = new();
	private readonly List<CollisionCandidateCacheEntry> _collisionCandidateCacheEntries = new();
	private readonly Dictionary<CollisionCandidateQueryKey, int> _collisionCandidateCacheLookup = new();
	private int _collisionCandidateCacheMostRecentIndex = -1;
	private readonly List<CollisionOverlapCacheEntry> _collisionOverlapCacheEntries = new();
	private readonly Dictionary<CollisionOverlapQueryKey, int> _collisionOverlapCacheLookup = new();
	private int _collisionOverlapCacheMostRecentIndex = -1;

	// Per-frame map snapshots; the arrays only grow.
	private TowerDefenseCellInstance[][] _mapGridCellsForFrame = Array.Empty<TowerDefenseCellInstance[]>();
	private int[] _mapGridRowCountsForFrame = Array.Empty<int>();
	private double[][] _mapGridGroundHeightsForFrame = Array.Empty<double[]>();
	private bool _groundHeightSnapshotDirty = true;
	private readonly List<Resource> _groundHeightSnapshotResources = new();

	// Animated-mesh build state, indexed by definition id.
	private readonly List<AnimatedMeshBuildJob> _animMeshActiveBuildJobs = new();
	private readonly List<AnimatedMeshBuildJob> _animMeshBuildJobPool = new();
	private readonly Dictionary<AnimateMultiMeshRenderer.UnifiedBucket, AnimatedMeshBuildJob> _animMeshBuildJobLookup = new();
	private readonly Dictionary<int, int> _animMeshDefinitionCounts = new();
	private AnimateMultiMeshRenderer.SimpleDrawContext[] _animMeshDrawContexts = Array.Empty<AnimateMultiMeshRenderer.SimpleDrawContext>();
	private AdobeAnimateZIndexCrowdBucket[] _animMeshDrawRenderBuckets = Array.Empty<AdobeAnimateZIndexCrowdBucket>();
	private int[] _animMeshDrawMetadataBaseTexels = Array.Empty<int>();
	private int[] _animMeshDrawRootCounts = Array.Empty<int>();
	private int[] _animMeshTouchedDefinitionIds = Array.Empty<int>();
	private int[] _animMeshDrawContextRows = Array.Empty<int>();

	// Static atlas and multimesh buckets.
	private bool _atlasDirty;
	private readonly List<SpriteAtlasEntry> _atlasEntries = new();
	private readonly Dictionary<long, int> _configToAtlasIndex = new();
	private int _observedAtlasCacheVersion = -1;
	private readonly Dictionary<StaticBucketKey, StaticBucket> _staticBuckets = new();
	private readonly List<StaticBucketKey> _staticTouchedBucketsLastFrame = new();
	private readonly List<StaticBucketKey> _staticTouchedBucketsThisFrame = new();
	private readonly List<StaticBucketKey> _staticBucketKeysToRemove = new();
	private readonly Dictionary<StaticMaterialKey, ShaderMaterial> _staticShaderMaterials = new();
	private readonly Dictionary<Rid, (TextureLayered Texture, Vector2 Size)> _staticSingleLayerTextureArrays = new();

	// Frame keys of the per-frame budgets; -1 so the first frame resets them.
	private int _trackSearchBudgetFrame = -1;
	private long _effectSpawnFrame = -1;

	/// <summary>A 20 px square box at hit-box scale 1.</summary>
	private static readonly Vector2 DefaultProjectileHitHalfSize = new(10f, 10f);
	/// <summary>Bullet shadows keep the shadow texture's own colour; their fade is in the scale.</summary>
	private static readonly Color BulletShadowColor = Colors.White;
	/// <summary>
	/// Stored once, so every caller passes the same delegate instance instead of converting the
	/// method again.
	/// </summary>
	private static readonly Action IgnoreGuaranteedSourceDespawnAction = IgnoreGuaranteedSourceDespawn;
	/// <summary>
	/// Holds the same integer as PROJECTILE_FIRE_METHOD_FLAG.PENETRATE, for comparing against a
	/// bullet's int fireMethodFlags.
	/// </summary>
	private enum FireMethodFlag { Penetrate = (int)TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.PENETRATE }

	/// <summary>Debug switch: outlines bullet and character hit boxes.</summary>
	public static bool DrawCollisionDebug;
	/// <summary>
	/// Starts at -1; only BulletField itself can set it.
	/// </summary>
	public int LastSpawnedIndex { get; private set; } = -1;

	/// <summary>
	/// The null-coalescing assignment keeps one pool across repeated calls.
	/// </summary>
	private void InitializeWorkerPool() => _workerPool ??= new BulletFieldWorkerPool();

	/// <summary>
	/// Only drops the reference; the next InitializeWorkerPool builds a fresh pool.
	/// </summary>
	private void DisposeWorkerPool() => _workerPool = null;

	/// <summary>
	/// Both Run helpers dereference _workerPool, so calling them before InitializeWorkerPool or
	/// after DisposeWorkerPool throws a NullReferenceException.
	/// </summary>
	private void RunParallelItems(int count, Action<int> work) => _workerPool.RunItems(count, work);

	private void RunParallelRange(int count, Action<int, int> work) => _workerPool.RunRange(count, work);

	/// <summary>Drops the caches keyed by configs and atlases when the field leaves the battle.</summary>
	private void ClearRuntimeCaches()
	{
		_preparedProjectileChanges.Clear();
		// Reset together with the dictionary, so neither of them holds a config the other has
		// dropped.
		_lastPreparedProjectileChangeConfig = null;
		_lastPreparedProjectileChange = default;
		// Keeps only program 0 and forgets every config's id, so bullets spawned afterwards
		// compile their programs again.
		ClearBehaviorPrograms();
		ClearStaticAtlasCache();
		ClearCollisionCandidateCacheStorage();
	}

	/// <summary>Moves a bullet and keeps its row bucket in step with the new lane.</summary>
	private void TeleportBullet(int index, Vector2 position, int gridY)
	{
		// A ref into the slot, so the writes below land in _data and not in a copy.
		ref BulletData b = ref _data[index];
		b.pos = position;
		// Same lane: only the position changes. For example, a bullet moved within row 2 stays in
		// bucket 2, while a move to row 3 leaves bucket 2 and joins bucket 3.
		if (gridY == b.gridY) return;
		// Removal must use the old gridY, so it runs before the field is overwritten.
		RemoveFromRowBucket(index, b.gridY);
		b.gridY = gridY;
		AddToRowBucket(index, gridY);
	}

	private static void RejectSpawn(TowerDefenseProjectileConfig config, string code, string reason)
	{
		GD.PushError($"[BulletField:{code}] projectile='{config?.name ?? "<null>"}' scene='{config?.projectileScene?.ResourcePath ?? "<none>"}' reason='{reason}'");
	}

	/// <summary>
	/// A null or freed character fails IsInstanceValid and yields an empty string.
	/// </summary>
	private static string GetSavedCharacterName(TowerDefenseCharacter character) =>
		GodotObject.IsInstanceValid(character) ? character.Name.ToString() : "";
}
