/*
 * Holds every projectile in a fixed pool of BulletData slots, then steps and draws them each
 * frame. Spawn pops a slot index from a free-list stack, fills the slot and registers it in a
 * dense active list and a row bucket. Despawn undoes this and pushes the index back. Update runs
 * UpdateSimulation then PublishRenderState. The simulation takes per-frame grid and registry
 * snapshots, resets budgets and caches, and may apply parallel motion results. It then walks the
 * active list and sends each bullet to behaviour, zone and collision processing by its flight
 * mode. A single Instance is set in _Ready and cleared in _ExitTree, together with a static event
 * proxy shared by all instances.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class BulletField : Node2D
{
	/// <summary>
	/// Pool size: valid slot indices are 0..65535, and Spawn returns -1 once all of them are in
	/// use.
	/// </summary>
	private const int Capacity = 65536;
	/// <summary>
	/// Number of free indices stacked in _freeList; Spawn pops from index _freeCount-1 and Despawn
	/// pushes at _freeCount.
	/// </summary>
	private int _freeCount;
	/// <summary>
	/// Length of the dense prefix of _activeIndices; positions at or beyond it hold -1.
	/// </summary>
	private int _activeCount;
	private bool _publicationContinuityProbeEnabled;
	internal int _animMeshCount = 0;
	private double _animMeshGlobalTimer = 0.0;
	private int _collisionCandidateCacheEntryCount;
	private CollisionCandidateQueryKey _collisionCandidateCacheMostRecentKey;
	private bool _collisionCandidateCacheHasMostRecent;
	private int _collisionOverlapCacheEntryCount;
	private CollisionOverlapQueryKey _collisionOverlapCacheMostRecentKey;
	private bool _collisionOverlapCacheHasMostRecent;
	private ulong _collisionOverlapCacheGeometryRevision;
	private int _collisionOverlapCacheBuildCountLastUpdate;
	private int _collisionOverlapCacheHitCountLastUpdate;
	private ulong _collisionCandidateCacheRevision;
	private int _collisionCandidateCacheBuildCountLastUpdate;
	private int _collisionCandidateCacheHitCountLastUpdate;
	private const int DirectCampFilteredLineCandidateThreshold = 32;
	private const int PenetrationCurrentTargetInlineCapacity = 16;
	private const int PenetrationInlineTargetCapacity = 8;
	private const int PenetrationSecondaryTargetCapacity = 8;
	private const int PenetrationTertiaryTargetCapacity = 8;
	private int _penetrationScanTargetOrdinal = 0;
	private bool _penetrationRememberedSetEmptyAtScanStart;
	private int _penetrationRememberedOrderFastPathCountLastUpdate;
	private int _penetrationOverlapSetFastPathCountLastUpdate;
	private int _penetrationOverlapSetCleanupCountLastUpdate;
	private TowerDefenseBattleCharacterRegistry _collisionRegistryForFrame;
	private bool _hasRegisteredCharactersForFrame;
	private ulong _collisionPhysicsFrameForUpdate;
	private int _collisionMapColumnCountForFrame;
	private int _collisionMapRowCountForFrame;
	private Vector2 _collisionGridSizeForFrame;
	private Vector2 _collisionGridBeginForFrame;
	private int _mapGridColumnCountForFrame;
	private TowerDefenseBattleFeatureMap _mapGridSnapshotFeature;
	private ulong _mapGridSnapshotRevision;
	private const double Gravity = 245.0;
	private const double CatapultGravity = 2000.0;
	/// <summary>
	/// Counter paired with this limit is set back to zero by UpdateSimulation whenever the physics
	/// frame changes.
	/// </summary>
	private const int TrackSearchBudget = 10;
	private int _trackSearchBudgetUsed;
	private const int EffectSpawnBudget = 50;
	private int _effectSpawnUsed;
	private static TowerDefenseProjectile _eventProxy;
	private static Node2D _eventProxyBodyNode;
	public event BulletLifecycleEndedEventHandler OnBulletLifecycleEnded;
	/// <summary>
	/// Equality counts as stopping: a durability of 5 against a threshold of 5 returns true.
	/// </summary>
	internal static bool ShouldDurabilityBlockingSweepStop(double currentDurability, double threshold) =>
		currentDurability >= threshold;
	/// <summary>
	/// Consumes one of the 50 per-frame effect slots; after 50 calls in one frame it returns false
	/// until UpdateSimulation sees a new frame and resets the counter.
	/// </summary>
	private bool CanSpawnEffectThisFrame()
	{
		if (_effectSpawnUsed >= EffectSpawnBudget) return false;
		_effectSpawnUsed++;
		return true;
	}
	private static void IgnoreGuaranteedSourceDespawn() { }
	private Action _requestSourceDespawnAction;
	private const int IncapacitatedLaneSearchRange = 20;
	private const int AnimatedMeshParallelBuildThreshold = 8192;
	private AnimateMultiMeshRenderer _animRenderer;
	private bool _animRendererInit = false;
	private int _animMeshDrawContextToken;
	private int _animMeshShadowCandidateCount;
	private Action<int> _animatedMeshBuildWorker;
	private TowerDefenseProjectileConfig _lastPreparedProjectileChangeConfig;
	private PreparedProjectileChange _lastPreparedProjectileChange;
	public static BulletField Instance { get; private set; }
	public static event LandOverEventHandler OnLandOver;
	private const int GridRefreshInterval = 5;
	private const double NoShooterGroundBlock = double.NegativeInfinity;
	private byte _gridRefreshPhaseForFrame = 0;
	private TowerDefenseBattleFeatureMap _groundHeightSnapshotFeature;
	private ulong _groundHeightSnapshotRevision;
	private int _groundHeightSnapshotColumnCount;
	private bool _groundHeightSnapshotContainsCurve;
	private const int ParallelMotionThreshold = 20000;
	/// <summary>
	/// Bit flags stored per slot in _parallelMotionResults and combined in one byte; for example 1
	/// | 4 = 5 means the parallel pass handled the bullet and it must be despawned on the main
	/// loop.
	/// </summary>
	private const byte ParallelMotionHandled = 1;
	private const byte ParallelMotionRefreshGrid = 2;
	private const byte ParallelMotionDespawn = 4;
	private const byte ParallelMotionShadowCandidate = 8;
	private Action<int, int> _parallelMotionRangeWorker;
	private double _parallelMotionDelta;
	private ulong _parallelMotionFrame;
	private bool _parallelMotionWasActive;
	private int _parallelMotionNeedsReconcile;
	private TextureLayered _atlasTextureArray;
	private Shader _staticShader;
	private QuadMesh _sharedQuadMesh;
	private bool _rendererInitialized = false;
	private long _staticFrameVersion;
	private const int StaticInitialBucketCapacity = 64;
	private const int StaticBucketShrinkDelayFrames = 90;
	private const int StaticBucketShrinkRatio = 4;
	private const int StaticBucketReclaimIntervalFrames = 120;
	private long _lastStaticBucketMaintenanceFrame;
	private long _bulletShadowPhysicsFrame = -1;
	private bool _bulletShadowSubmissionPrepared;
	private Texture2D _bulletShadowTexture;
	private Vector2 _bulletShadowTextureSize;
	private Vector2 _bulletShadowScaleBase;
	private TowerDefenseShadowMultiMeshRenderer.SubmissionContext _bulletShadowSubmission;
	private const int StaticBufferStride = 16;
	private const int StaticVisualTextureArrayLayerSize = 2048;
	/// <summary>
	/// Each instance's custom data carries the atlas sub-rectangle: xy is the UV offset and zw the
	/// UV size. V is flipped inside that rectangle, and the layer index is rounded to the nearest
	/// integer by floor(x + 0.5).
	/// </summary>
	private const string StaticMultiMeshShaderCode = @"
shader_type canvas_item;

uniform sampler2DArray atlasTextureArray : source_color, repeat_disable, filter_linear;
uniform float atlasLayer = 0.0;

void vertex() {
	vec2 uvOffset = INSTANCE_CUSTOM.xy;
	vec2 uvSize = INSTANCE_CUSTOM.zw;
	UV = uvOffset + vec2(UV.x, 1.0 - UV.y) * uvSize;
}

void fragment() {
	COLOR = texture(atlasTextureArray, vec3(UV, floor(atlasLayer + 0.5)));
}
	";
	private BulletFieldWorkerPool _workerPool;
	public int ActiveCount => _activeCount;
	/// <summary>
	/// Walks the active list backwards because Despawn swap-removes: the last entry moves into slot
	/// i, and that entry has already been checked.
	/// </summary>
	internal void RemoveClippedBullets(Vector2I oldSize, Vector2I newSize)
	{
		for (int i = _activeCount - 1; i >= 0; i--)
		{
			int idx = _activeIndices[i];
			ref BulletData b = ref _data[idx];
			// The column comes from the current position; the row comes from the stored gridY, not
			// from the position.
			Vector2I mapCell = new Vector2I(TowerDefenseManager.Instance.GetMapGridPos(b.pos).X, b.gridY);
			if (TowerDefenseBattleFeatureMap.IsClippedCell(mapCell, oldSize, newSize)) Despawn(idx);
		}
	}
	/// <summary>
	/// True while a bullet from another camp is live and not suppressed. It also stays true for two
	/// physics frames after such a bullet was despawned: a retirement recorded at frame 100 keeps
	/// it true through frame 102.
	/// </summary>
	public bool HasPendingGameplayAgainstCamp(TowerDefenseEnum.CHARACTER_CAMP targetCamp)
	{
		for (int i = 0; i < _activeCount; i++)
		{
			ref BulletData b = ref _data[_activeIndices[i]];
			if (b.active && !b.over && !b.suppressGameplay && b.camp != targetCamp) return true;
		}
		ulong currentFrame = Engine.GetPhysicsFrames();
		foreach (KeyValuePair<TowerDefenseEnum.CHARACTER_CAMP, ulong> pair in _gameplayRetirementFrames)
			if (pair.Key != targetCamp && currentFrame <= pair.Value + 2UL) return true;
		return false;
	}
	public int PublicationMismatchFramesForTest { get; private set; }
	public int PublicationMaximumDeficitForTest { get; private set; }
	public int PublicationMaximumSurplusForTest { get; private set; }
	public event Action<int> OnBulletSpawned;
	/// <summary>
	/// Fills the free list in descending order so that the first Spawn pops _freeList[Capacity-1] =
	/// 0, and slots are handed out from 0 upward.
	/// </summary>
	public override void _Ready()
	{
		Instance = this;
		InitializeWorkerPool();
		for (int i = 0; i < Capacity; i++)
		{
			_freeList[i] = Capacity - 1 - i;
			_activeIndices[i] = -1;
			_activeSlots[i] = -1;
		}
		_freeCount = Capacity;
		RegisterExistingZones(GetParent());
		// The proxy is static, so it is created only by the first instance to become ready and
		// reused after that.
		if (_eventProxy == null)
		{
			_eventProxy = new TowerDefenseProjectile();
			_eventProxyBodyNode = new Node2D();
			_eventProxy.projectileBodyNode = _eventProxyBodyNode;
			_eventProxy.shadowSprite = TowerDefenseShadowVisual.Create(_eventProxy);
		}
		// Keeps one delegate instance in a field so the same object is passed on every use.
		if (_requestSourceDespawnAction == null)
			_requestSourceDespawnAction = RequestSourceDespawn;
	}
	/// <summary>
	/// Every instance disposes its own snapshot and worker pool. Shared statics and the event
	/// dictionaries are cleared only if this node is still Instance, so a newer instance keeps its
	/// state.
	/// </summary>
	public override void _ExitTree()
	{
		DisposeGroundHeightSnapshot();
		DisposeWorkerPool();
		if (Instance == this)
		{
			Instance = null;
			ReleaseEventProxy();
			_eventMetadataByIndex.Clear();
			_eventProjectilesByIndex.Clear();
			ClearRuntimeCaches();
		}
		base._ExitTree();
	}
	/// <summary>
	/// Detaches the proxy's references before freeing it, then frees the body node separately. Each
	/// object is checked for validity first.
	/// </summary>
	private static void ReleaseEventProxy()
	{
		if (GodotObject.IsInstanceValid(_eventProxy))
		{
			_eventProxy.projectileBodyNode = null;
			_eventProxy.shadowSprite = null;
			_eventProxy.Free();
		}
		_eventProxy = null;
		if (GodotObject.IsInstanceValid(_eventProxyBodyNode)) _eventProxyBodyNode.Free();
		_eventProxyBodyNode = null;
	}
	/// <summary>
	/// _activeSlots is the inverse of _activeIndices: it maps a pool index to that index's position
	/// in the dense list.
	/// </summary>
	private void AddActiveIndex(int index)
	{
		_activeSlots[index] = _activeCount;
		_activeIndices[_activeCount] = index;
		_activeCount++;
	}
	/// <summary>
	/// O(1) swap-remove; indices not in the list (slot -1) are ignored. Example: the list [7,3,9]
	/// with 7 removed becomes [9,3], and _activeSlots[9] becomes 0.
	/// </summary>
	private void RemoveActiveIndex(int index)
	{
		int pos = _activeSlots[index];
		if (pos < 0 || pos >= _activeCount) return;
		int last = _activeCount - 1;
		int lastIdx = _activeIndices[last];
		if (pos != last)
		{
			_activeIndices[pos] = lastIdx;
			_activeSlots[lastIdx] = pos;
		}
		_activeIndices[last] = -1;
		_activeSlots[index] = -1;
		_activeCount--;
	}
	/// <summary>
	/// Catapult shadows sit at pos.Y + 20 - groundHeight. All other bullets add height and a
	/// 40-unit offset instead.
	/// </summary>
	private static Vector2 GetShadowPos(ref BulletData b)
	{
		if (b.catapultOpen) return new Vector2(b.pos.X, (float)(b.pos.Y + 20.0 - b.groundHeight));
		var y = (float)(b.pos.Y + b.height + 40.0 - b.groundHeight);
		return new Vector2(b.pos.X, y);
	}
	/// <summary>
	/// Order matters: an absorbing bullet's pos already holds its render position (BeginAbsorb
	/// stores it), so it is returned before any mode offset is applied.
	/// </summary>
	private static Vector2 GetRenderPos(ref BulletData b)
	{
		if (b.absorbOpen) return b.pos;
		if (b.catapultOpen) return new Vector2(b.pos.X, (float)(b.pos.Y - b.z));
		if (b.useGravity || b.useFall) return b.pos + new Vector2(0, (float)(b.height + 20.0 - b.z));
		return b.pos;
	}
	/// <summary>
	/// Returns -1 when the pool is full. If a setup step throws, the catch block uses the flags to
	/// undo only the steps that completed, returns the index to the free list and rethrows, so a
	/// failed spawn leaves no partial registration.
	/// </summary>
	public int Spawn(in BulletData data)
	{
		if (_freeCount == 0) return -1;
		int index = _freeList[--_freeCount];
		bool activeAdded = false, rowAdded = false, animMeshCountAdded = false, animDefAdded = false;
		try
		{
			// Works on a copy because data is an in parameter; the active and over flags are
			// forced regardless of what the caller passed.
			BulletData prepared = data;
			prepared.active = true;
			prepared.over = false;
			prepared.canReuseCollisionGeometry = CanReuseCollisionGeometry(prepared.config);
			prepared.staticAtlasEntryIndex = prepared.renderMode == BulletRenderMode.STATIC ? EnsureSpriteRegistered(prepared.config) : -1;
			_data[index] = prepared;
			// The helpers take a ref to the stored slot so that their writes land in _data.
			InitializeBulletSpatialCaches(index, ref _data[index]);
			ClearPenetratingTargets(index, ref _data[index], true);
			AddActiveIndex(index);
			activeAdded = true;
			AddToRowBucket(index, prepared.gridY);
			rowAdded = true;
			if (prepared.renderMode == BulletRenderMode.ANIMATED_MESH)
			{
				_animMeshCount++;
				animMeshCountAdded = true;
				AddAnimatedMeshDefinition(prepared.animDefId);
				animDefAdded = true;
			}
			InitializeBulletBehavior(index, ref _data[index]);
		}
		catch
		{
			if (animDefAdded) RemoveAnimatedMeshDefinition(_data[index].animDefId);
			if (animMeshCountAdded) _animMeshCount--;
			if (rowAdded) RemoveFromRowBucket(index, _data[index].gridY);
			if (activeAdded) RemoveActiveIndex(index);
			ClearPenetratingTargets(index, ref _data[index], true);
			_eventMetadataByIndex.Remove(index);
			_eventProjectilesByIndex.Remove(index);
			_data[index] = default;
			_freeList[_freeCount++] = index;
			throw;
		}
		LastSpawnedIndex = index;
		// Runs only after the spawn is fully registered; a throwing subscriber is logged as a
		// warning and does not undo the spawn.
		try { OnBulletSpawned?.Invoke(index); }
		catch (Exception e) { GD.PushWarning($"[BulletField] Spawn callback failed: {e.Message}"); }
		return index;
	}
	/// <summary>
	/// Does nothing for an inactive slot, so a repeated call for the same index has no effect.
	/// </summary>
	public void Despawn(int index)
	{
		ref BulletData b = ref _data[index];
		if (!b.active) return;
		// Records the retirement frame per camp; HasPendingGameplayAgainstCamp reads it for two
		// frames afterwards.
		if (!b.suppressGameplay) _gameplayRetirementFrames[b.camp] = Engine.GetPhysicsFrames();
		// Must run before active is cleared, because TryEmitLifecycleTerminal returns early for
		// inactive bullets.
		TryEmitLifecycleTerminal(index, BulletLifecycleTerminalReason.Despawned);
		b.active = false;
		ReleaseBulletBehavior(index, ref b);
		RemoveActiveIndex(index);
		RemoveFromRowBucket(index, b.gridY);
		if (b.renderMode == BulletRenderMode.ANIMATED_MESH)
		{
			_animMeshCount--;
			RemoveAnimatedMeshDefinition(b.animDefId);
		}
		// Clears object references so a free slot holds nothing alive until it is reused.
		b.target = null;
		b.magneticTarget = null;
		b.trackHitNames = null;
		b.cell = null;
		b.fireCharacter = null;
		b.config = null;
		b.behaviorProgramId = 0;
		if (_eventMetadataByIndex.Count > 0) _eventMetadataByIndex.Remove(index);
		if (_eventProjectilesByIndex.Count > 0) _eventProjectilesByIndex.Remove(index);
		b.canReuseCollisionGeometry = false;
		b.staticAtlasEntryIndex = -1;
		ClearPenetratingTargets(index, ref b, true);
		b.lockGridY = false;
		b.portalReleased = false;
		b.zoneExclusionOwner = null;
		b.zoneExclusionExpiryFrame = 0;
		b.landOverSubscribed = false;
		b.spawnSourceInstanceId = 0;
		b.attribution = default;
		b.lifecycleSubscribed = false;
		b.lifecycleTerminalEmitted = false;
		b.lifecycleOwnerSequence = 0;
		b.lifecycleSlot = -1;
		b.externalControlled = false;
		b.absorbOpen = false;
		b.absorbDuration = 0f;
		b.absorbTimer = 0f;
		b.absorbScale = 1f;
		b.absorbSpin = 0f;
		b.absorbStartPos = Vector2.Zero;
		b.absorbTargetPos = Vector2.Zero;
		b.absorbControlPos = Vector2.Zero;
		b.spawnTweenDuration = 0f;
		b.spawnTweenTimer = 0f;
		b.over = true;
		// Pushes the index back last, after the slot is fully reset, so the next Spawn receives it
		// clean.
		_freeList[_freeCount++] = index;
	}
	/// <summary>
	/// Fires at most once per lifecycle. The flag is set before the event is invoked, so a handler
	/// that re-enters Despawn does not fire it again.
	/// </summary>
	private void TryEmitLifecycleTerminal(
		int index,
		BulletLifecycleTerminalReason reason)
	{
		ref BulletData b = ref _data[index];
		if (!b.active || !b.lifecycleSubscribed || b.lifecycleTerminalEmitted) return;
		b.lifecycleTerminalEmitted = true;
		OnBulletLifecycleEnded?.Invoke(
			b.fireCharacter,
			b.lifecycleOwnerSequence,
			b.lifecycleSlot,
			reason);
	}
	public bool IsBulletActive(int index)
	{
		if (index < 0 || index >= Capacity) return false;
		return _data[index].active;
	}
	/// <summary>
	/// Stores the start and offset; the simulation loop sets pos = start + offset * ease(timer /
	/// duration) until the timer reaches duration.
	/// </summary>
	public void StartRuntimeTween(
		int index,
		Vector2 targetPos,
		float duration,
		Tween.EaseType ease = Tween.EaseType.Out,
		Tween.TransitionType trans = Tween.TransitionType.Quart)
	{
		if (index < 0 || index >= Capacity || !_data[index].active) return;
		ref BulletData b = ref _data[index];
		b.spawnTweenStartPos = b.pos;
		b.spawnTweenOffset = targetPos - b.pos;
		b.spawnTweenDuration = duration;
		b.spawnTweenTimer = 0f;
		b.spawnTweenEase = ease;
		b.spawnTweenTrans = trans;
	}
	public bool IsBulletTweening(int index)
	{
		if (index < 0 || index >= Capacity || !_data[index].active) return false;
		ref BulletData b = ref _data[index];
		return b.spawnTweenDuration > 0f && b.spawnTweenTimer < b.spawnTweenDuration;
	}
	/// <summary>
	/// t = 0 gives start and t = 1 gives end; t = 0.5 gives 0.25·start + 0.5·control + 0.25·end.
	/// </summary>
	private static Vector2 EvalQuadraticBezier(Vector2 start, Vector2 control, Vector2 end, float t)
	{
		float it = 1f - t;
		return (it * it) * start + 2f * it * t * control + (t * t) * end;
	}
	internal static float GetAbsorbVisualScale(ref BulletData b)
	{
		if (!b.absorbOpen) return 1f;
		return b.absorbScale;
	}
	/// <summary>
	/// A non-positive duration despawns the bullet at once and returns false. Example: start (0,0),
	/// target (100,0), default ratio 0.18 and sign -1 gives a unit perpendicular (0,1) and a
	/// control point of (50,0) + (0,1)·(−18) = (50,−18).
	/// </summary>
	public bool BeginAbsorb(int index, Vector2 targetPos, float duration, float spin = 0f, float curveSign = -1f, float curveRatio = 0.18f)
	{
		if (index < 0 || index >= Capacity) return false;
		ref BulletData b = ref _data[index];
		if (!b.active || b.absorbOpen) return false;
		if (duration <= 0f) {
			Despawn(index);
			return false;
		}
		Vector2 startPos = GetRenderPos(ref b);
		Vector2 toTarget = targetPos - startPos;
		float dist = toTarget.Length();
		Vector2 control = (startPos + targetPos) * 0.5f;
		// Skips the bend for near-zero distances to avoid dividing by about zero; the control
		// point then stays at the midpoint.
		if (dist > 0.01f && curveRatio != 0f) {
			Vector2 perp = new Vector2(-toTarget.Y, toTarget.X) / dist;
			control += perp * (dist * curveRatio * curveSign);
		}
		b.absorbOpen = true;
		b.absorbStartPos = startPos;
		b.absorbTargetPos = targetPos;
		b.absorbControlPos = control;
		b.absorbDuration = duration;
		b.absorbTimer = 0f;
		b.absorbScale = 1f;
		b.absorbSpin = spin;
		// pos is set to the drawn position, so the path starts where the bullet was visible;
		// GetRenderPos returns pos directly from now on.
		b.pos = startPos;
		return true;
	}
	public bool IsBulletAbsorbing(int index)
	{
		if (index < 0 || index >= Capacity) return false;
		return _data[index].active && _data[index].absorbOpen;
	}
	/// <summary>
	/// Moves along the curve at progress² (slow start, faster end) and shrinks by smoothstep. At
	/// progress 0.5 the curve parameter is 0.25 and the scale is 1 − 0.5 = 0.5. Spin speeds up by a
	/// factor of 0.35 + progress, and the bullet despawns at progress 1.
	/// </summary>
	private void AdvanceAbsorb(int index, ref BulletData b, double delta)
	{
		b.absorbTimer += (float)delta;
		float duration = b.absorbDuration;
		float progress = duration > 0f ? Mathf.Clamp(b.absorbTimer / duration, 0f, 1f) : 1f;
		float easeIn = progress * progress;
		b.pos = EvalQuadraticBezier(b.absorbStartPos, b.absorbControlPos, b.absorbTargetPos, easeIn);
		float easeOut = (progress * progress) * (3f - 2f * progress);
		b.absorbScale = Mathf.Max(1f - easeOut, 0f);
		if (b.absorbSpin != 0f) b.rotation += (float)delta * b.absorbSpin * (0.35f + progress);
		if (progress >= 1f) Despawn(index);
	}
	private int NextSimulationSlot(int i, int visitedIdx, ref int n)
	{
		// Despawn swap-removes: when a bullet from the start-of-frame range moved into slot i,
		// slot i is stepped again and the range shrinks by one.
		if (i < _activeCount && _activeIndices[i] != visitedIdx && _activeCount < n)
		{
			n--;
			return i;
		}
		return i + 1;
	}
	/// <summary>
	/// Simulation runs before publishing, so drawn instances reflect this frame's positions.
	/// </summary>
	public void Update(double delta, ulong currentFrame)
	{
		UpdateSimulation(delta, currentFrame);
		PublishRenderState(delta, currentFrame);
	}
	/// <summary>
	/// Caches grid and registry data once per frame for the collision code. Without a valid
	/// manager, the grid is zeroed and there is no registry.
	/// </summary>
	internal void UpdateSimulation(double delta, ulong currentFrame)
	{
		var updateHandle = TowerDefensePerfProfiler.Begin();
		var frameSetupHandle = TowerDefensePerfProfiler.BeginHotPath();
		_collisionPhysicsFrameForUpdate = currentFrame;
		var tdManager = TowerDefenseManager.Instance;
		if (GodotObject.IsInstanceValid(tdManager))
		{
			_collisionRegistryForFrame = tdManager.characterRegistry;
			_collisionMapColumnCountForFrame = tdManager.gridNum.X;
			_collisionMapRowCountForFrame = tdManager.gridNum.Y;
			_collisionGridSizeForFrame = tdManager.gridSize;
			_collisionGridBeginForFrame = tdManager.gridBeginPos;
		}
		else
		{
			_collisionRegistryForFrame = null;
			_collisionMapColumnCountForFrame = 0;
			_collisionMapRowCountForFrame = 0;
			_collisionGridSizeForFrame = Vector2.Zero;
			_collisionGridBeginForFrame = Vector2.Zero;
		}
		_hasRegisteredCharactersForFrame = GodotObject.IsInstanceValid(_collisionRegistryForFrame) && _collisionRegistryForFrame.HasRegisteredCharacters;
		// Cache validity is tied to the registry revisions; both are zero when no characters are
		// registered.
		ResetCollisionCandidateCache(_hasRegisteredCharactersForFrame ? _collisionRegistryForFrame.QueryRevision : 0UL, _hasRegisteredCharactersForFrame ? _collisionRegistryForFrame.GeometryRevision : 0UL);
		_penetrationOverlapSetFastPathCountLastUpdate = 0;
		_penetrationOverlapSetCleanupCountLastUpdate = 0;
		_penetrationRememberedOrderFastPathCountLastUpdate = 0;
		PrepareMapGridColumnsForFrame();
		BeginSpatialCacheFrame(currentFrame);
		EnsureGroundHeightSnapshotForFrame();
		if (_animMeshCount > 0)
		{
			_animMeshGlobalTimer += delta;
			// Wraps the shared animation clock to keep it small; 3600.5 becomes 0.5.
			if (_animMeshGlobalTimer > 3600.0) _animMeshGlobalTimer %= 3600.0;
		}
		// The frame number is truncated to int for the key; any change of key resets the search
		// budget.
		int frameKey = (int)currentFrame;
		if (frameKey != _trackSearchBudgetFrame)
		{
			_trackSearchBudgetFrame = frameKey;
			_trackSearchBudgetUsed = 0;
		}
		long effectFrameKey = (long)currentFrame;
		if (effectFrameKey != _effectSpawnFrame)
		{
			_effectSpawnFrame = effectFrameKey;
			_effectSpawnUsed = 0;
		}
		TowerDefensePerfProfiler.End("bulletField.frame.setup", frameSetupHandle, _activeCount);
		var simulationHandle = TowerDefensePerfProfiler.BeginHotPath();
		var zoneHandle = TowerDefensePerfProfiler.BeginHotPath();
		UpdateZoneRects();
		TowerDefensePerfProfiler.End("bulletField.simulation.zones", zoneHandle, _allZones.Count);
		_animMeshShadowCandidateCount = 0;
		var parallelMotionHandle = TowerDefensePerfProfiler.BeginHotPath();
		bool parallelMotionHandled = TryRunParallelNoInteractionMotion(delta, currentFrame);
		TowerDefensePerfProfiler.End("bulletField.simulation.parallel", parallelMotionHandle, _activeCount);
		// Set when the parallel pass ran last frame but not this one; those bullets then get their
		// grid position refreshed from their collision position before sequential stepping.
		bool parallelMotionReconcile = _parallelMotionWasActive && !parallelMotionHandled;
		long sequentialHandle = 0;
		if (!parallelMotionHandled || ParallelMotionNeedsReconciliation)
		{
		sequentialHandle = TowerDefensePerfProfiler.BeginHotPath();
		// n caps the loop at the bullets present at the start of the frame, so bullets spawned
		// during the loop (appended at the end) are not stepped until the next frame; the second
		// test stops the loop if despawns shrink the list below i.
		for (int i = 0, n = _activeCount, cur = -1; i < n && i < _activeCount; i = NextSimulationSlot(i, cur, ref n))
		{
			int idx = cur = _activeIndices[i];
			if (!_data[idx].active) continue;
			ref BulletData b = ref _data[idx];
			if (b.absorbOpen) {
				AdvanceAbsorb(idx, ref b, delta);
				continue;
			}
			if (parallelMotionReconcile) RefreshGridPosFromCollision(idx, ref b);
			// Bullets already moved by the parallel pass only have their deferred main-thread
			// actions applied here. The shadow candidate is added only if the despawn flag did not
			// end the bullet.
			if (parallelMotionHandled)
			{
				byte result = _parallelMotionResults[idx];
				if ((result & ParallelMotionHandled) != 0)
				{
					if ((result & ParallelMotionRefreshGrid) != 0) RefreshGridPosFromCollision(idx, ref b);
					if ((result & ParallelMotionDespawn) != 0) Despawn(idx);
					if ((result & ParallelMotionShadowCandidate) != 0 && b.active)
						_animMeshShadowCandidateIndices[_animMeshShadowCandidateCount++] = idx;
					continue;
				}
			}
			// Captured before behaviour moves the bullet and passed to ProcessCollision as the
			// previous position.
			Vector2 oldPos = GetCollisionPos(ref b);
			// If behaviour or a zone bumps flightRevision, the flight was redirected, and zone or
			// collision work for the old flight is skipped this frame.
			int flightRevision = b.flightRevision;
			ProcessBulletBehavior(idx, ref b, delta);
			if (!b.active) continue;
			// Multiplying by fireDirX mirrors the spin for bullets fired the other way.
			if (!b.externalControlled && !b.rotateFollowVelocity && b.rotateScale != 0)
				b.rotation += (float)(delta * b.rotateScale * b.fireDirX);
			// 出生 Tween 中途保护
			if (b.spawnTweenDuration > 0f && b.spawnTweenTimer < b.spawnTweenDuration)
			{
				float t = EvalTweenEase(b.spawnTweenTimer / b.spawnTweenDuration, b.spawnTweenEase, b.spawnTweenTrans);
				b.pos = b.spawnTweenStartPos + b.spawnTweenOffset * t;
				b.spawnTweenTimer += (float)delta;
				if (ShouldRefreshGrid(idx)) RefreshGridPosFromCollision(idx, ref b);
				// 出生 Tween 阶段仍须检查碰撞
				bool zonesPassed = true;
				if (_allZones.Count > 0)
				{
					ProcessZonesForBullet(idx);
					// Zones can despawn, redirect or start absorbing the bullet; collision runs
					// only if none of that happened.
					zonesPassed = b.active && b.flightRevision == flightRevision;
					if (zonesPassed && b.absorbOpen) continue;
				}
				if (zonesPassed) ProcessCollision(idx, oldPos);
			}
			// 外部控制：跳过 Catapult/Gravity/Track
			else if (b.externalControlled)
			{
				if (ShouldRefreshGrid(idx)) RefreshGridPosFromCollision(idx, ref b);
				bool zonesPassed = true;
				if (_allZones.Count > 0) {
					ProcessZonesForBullet(idx);
					zonesPassed = b.active && b.flightRevision == flightRevision && !b.absorbOpen;
				}
				if (zonesPassed) ProcessCollision(idx, oldPos);
			}
			// 追踪路径（trackOpen && extId>=0）有专属更新逻辑，
			// 不能被 AIRBOMB/FALL/Shooter 等模式抢先覆盖
			else if (b.trackOpen && b.extId >= 0)
			{
				ProcessTrackCheckData(currentFrame, idx);
			}
			else
			{
			if (b.catapultOpen)
			{
				ProcessCatapultData(delta, currentFrame, idx, oldPos);
			}
			else if (b.useGravity)
			{
				ProcessGravityData(delta, currentFrame, idx);
			}
			else if (b.useFall)
			{
				ProcessFallData(delta, currentFrame, idx);
			}
			else
			{   
				// Tracking without a target id runs zones before moving, then skips the shared
				// zone and collision tail below.
				if (b.trackOpen)
				{
					if (_allZones.Count > 0) {
						ProcessZonesForBullet(idx);
						if (!b.active || b.flightRevision != flightRevision || b.absorbOpen) continue;
					}
					ProcessTrackData(delta, currentFrame, idx);
					if (!b.active) continue;
					CollectAnimatedMeshShadowCandidate(idx, ref b);
					continue;
				}
				else ProcessShooterData(delta, currentFrame, idx);
			}
			if (!b.active) continue;
			if (b.flightRevision == flightRevision)
			{
				bool zonesPassed = true;
				if (_allZones.Count > 0) {
					ProcessZonesForBullet(idx);
					zonesPassed = b.active && b.flightRevision == flightRevision;
					if (zonesPassed && b.absorbOpen) continue;
				}
				if (zonesPassed)
				{
					// Catapult, gravity and fall bullets collide only when collisionEnabled is
					// set; every other mode always collides.
					if (b.catapultOpen || b.useGravity || b.useFall)
					{
						if (b.collisionEnabled) ProcessCollision(idx, oldPos);
					}
					else
						ProcessCollision(idx, oldPos);
				}
			}
			}
			CollectAnimatedMeshShadowCandidate(idx, ref b);
		}
		}
		TowerDefensePerfProfiler.End("bulletField.simulation.sequential", sequentialHandle, _activeCount);
		// Remembered so that the next frame can tell whether reconciliation after parallel motion
		// is needed.
		_parallelMotionWasActive = parallelMotionHandled;
		TowerDefensePerfProfiler.End("bulletField.simulation", simulationHandle, _activeCount);
		TowerDefensePerfProfiler.End("bulletField.update", updateHandle, _activeCount);
		TowerDefensePerfProfiler.DumpIfNeeded();
	}
	/// <summary>
	/// Static buckets are written before animated meshes; the continuity probe then counts the
	/// visible instances of both.
	/// </summary>
	internal void PublishRenderState(double delta, ulong currentFrame)
	{
		BeginBulletShadowFrame((long)currentFrame);
		var renderStaticHandle = TowerDefensePerfProfiler.BeginHotPath();
		RenderSyncSTATIC(delta);
		TowerDefensePerfProfiler.End("bulletField.render.static", renderStaticHandle, _activeCount);
		var renderAnimatedHandle = TowerDefensePerfProfiler.BeginHotPath();
		RenderSyncANIMATED_MESH(delta);
		TowerDefensePerfProfiler.End("bulletField.render.animatedMesh", renderAnimatedHandle, _animMeshCount);
		RecordPublicationContinuityForTest();
		if (DrawCollisionDebug)
		{
			ZIndex = 4096;
			QueueRedraw();
		}
		TowerDefensePerfProfiler.DumpIfNeeded();
	}
	public void BeginPublicationContinuityProbeForTest()
	{
		PublicationMismatchFramesForTest = 0;
		PublicationMaximumDeficitForTest = 0;
		PublicationMaximumSurplusForTest = 0;
		_publicationContinuityProbeEnabled = true;
	}
	public void EndPublicationContinuityProbeForTest() => _publicationContinuityProbeEnabled = false;
	/// <summary>
	/// A positive difference means fewer instances were published than bullets are active: 10
	/// active with 8 published records a deficit of 2.
	/// </summary>
	private void RecordPublicationContinuityForTest()
	{
		if (!_publicationContinuityProbeEnabled) return;
		int published = GetStaticVisibleInstanceCountForTest() + GetAnimatedMeshVisibleInstanceCountForTest();
		int difference = _activeCount - published;
		if (difference == 0) return;
		PublicationMismatchFramesForTest++;
		if (difference > 0) PublicationMaximumDeficitForTest = Math.Max(PublicationMaximumDeficitForTest, difference);
		else PublicationMaximumSurplusForTest = Math.Max(PublicationMaximumSurplusForTest, -difference);
	}
	public override void _Draw()
	{
		if (!DrawCollisionDebug) return;
		for (int i = 0; i < _activeCount; i++)
		{
			int idx = _activeIndices[i];
			if (!_data[idx].active) continue;
			ref BulletData b = ref _data[idx];
			Vector2 collPos;
			// Physics-driven modes draw their collision box at pos.Y − z; other modes use pos.Y +
			// height. The yellow dot marks the render position.
			if (b.catapultOpen || b.useGravity || b.useFall)
				collPos = new Vector2(b.pos.X, (float)(b.pos.Y - b.z));
			else
				collPos = new Vector2(b.pos.X, (float)(b.pos.Y + b.height));
			Vector2 halfSize = GetCollisionHalfSize(ref b);
			Rect2 rect = new Rect2(collPos - halfSize, halfSize * 2);
			DrawRect(rect, new Color(1, 0, 0, 0.5f), false, 1.5f);
			Vector2 renderPos = GetRenderPos(ref b);
			DrawCircle(renderPos, 3, new Color(1, 1, 0, 0.8f));
		}
		var characters = TowerDefenseManager.Instance.characterRegistry.GetCleanCharactersList();
		foreach (var ch in characters)
		{
			if (GodotObject.IsInstanceValid(ch))
			{
				Rect2 rect = ch.WorldHitRect;
				DrawRect(rect, new Color(0f, 1f, 0f, 0.5f), false, 1.5f);
			}
		}
	}
	private void RenderSyncSTATIC(double delta)
	{
		// With no static bullets left, an empty begin/end pass is still run over the existing
		// buckets so that last frame's instances are cleared.
		if (_activeCount == 0 || _animMeshCount >= _activeCount)
		{
			if (_staticBuckets.Count > 0)
			{
				BeginStaticFrame();
				EndStaticFrame();
			}
			return;
		}
		EnsureRendererInit();
		SyncAtlasCacheVersion();
		PrepareStaticEntriesForTrace();
		// A failed atlas rebuild is only logged; the buckets are still written this frame.
		if (_atlasDirty && !TryRebuildAtlas(out var rebuildReason))
		{
			GD.PushError($"[BulletField:E_STATIC_RENDER_UNSUPPORTED] projectile='<registered>' scene='<cached>' reason='{rebuildReason}'");
		}
		BeginStaticFrame();
		WriteStaticBuckets();
		EndStaticFrame();
	}
}
