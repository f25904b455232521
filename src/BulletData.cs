/*
 * Holds every value BulletField keeps per bullet, from slot flags and payload through motion,
 * catapult arcs, tracking, piercing, zones, lifecycle, tweens and drawing. BulletField stores one
 * per slot in its _data array, which is sized once to Capacity. It passes a slot by ref, together
 * with its index, to the behaviour kernels, so a kernel changes the stored bullet itself.
 * Reference fields such as config, the target characters and the hash sets still point at the same
 * shared objects when a BulletData is copied.
 */
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// One bullet slot of BulletField. A plain struct kept in one array and handed around by ref, so
/// every member is a field.
/// </summary>
public struct BulletData
{
    // Slot state
    public bool active;
    public bool over;
    public int rowBucketSlot;
    public int flightRevision;
    /// <summary>
    /// Index into BulletField's list of compiled behaviour programs. At 0 or below,
    /// InitializeBulletBehavior compiles the config's program and stores its id, which stays 0 when
    /// the config yields no kernels. An id outside the list reads as no kernels, so the behaviour
    /// hooks then do nothing.
    /// </summary>
    public int behaviorProgramId;
    public bool suppressGameplay;
    public bool externalControlled;
    public bool canReuseCollisionGeometry;

    // Source and payload
    public TowerDefenseProjectileConfig config;
    public TowerDefenseCharacter fireCharacter;
    public ValriLioProjectileSource attribution;
    public ulong spawnSourceInstanceId;
    public TowerDefenseEnum.CHARACTER_CAMP camp;
    public int collisionFlags;
    public int fireMethodFlags;
    public double damage;
    public int damageFlags;
    public TowerDefenseEnum.CHARACTER_HEIGHT projectileHeight;
    public bool checkHeight;
    public bool checkAll;
    public bool deprioritizeDisabledTargets;
    public int itemLayer;

    // Position and motion
    public Vector2 pos;
    public Vector2 vel;
    public float speed;
    public float fireDirX;
    public Vector2I gridPos;
    /// <summary>
    /// Also the key of the bullet's row bucket. TeleportBullet moves the index from the old row's
    /// bucket to the new one when this value changes; assigning it directly leaves the slot listed
    /// under its old row.
    /// </summary>
    public int gridY;
    public bool lockGridY;
    public TowerDefenseCellInstance cell;
    public Rect2 rect;
    public Vector2 hitBoxScale;
    public Vector2 savePos;
    public float fireLength;
    public float checkDistance;
    public double height;
    public double z;
    public double ySpeed;
    public double groundHeight;
    public bool isGround;
    public bool useGravity;
    public double gravity;
    public double gravityScale;
    public bool useFall;
    public bool collisionEnabled;
    public bool blocked;
    public bool hitOver;
    public float yOffset;
    public float yOffsetTarget;
    public float yOffsetTimer;
    public float yOffsetDuration;

    // Catapult arc and sky drop
    public bool catapultOpen;
    public double catapultTimer;
    public double catapultTime;
    public Vector2 catapultTargetPos;
    public bool catapultSkyDrop;
    public CatapultSkyDropPhase catapultSkyDropPhase;
    public Vector2 catapultSkyDropLaunchPos;
    public double catapultSkyDropLaunchZ;
    public double catapultSkyDropAscentEndZ;
    public double catapultSkyDropAscentElapsed;
    public double catapultSkyDropAscentDuration;
    public float catapultSkyDropAscentHorizontalOffset;
    public double catapultSkyDropWaitRemaining;
    public double catapultSkyDropOffscreenWaitSeconds;
    public float catapultSkyDropVisualRadius;

    // Tracking and piercing
    public bool trackOpen;
    public int extId;
    public int randFreshIndex;
    public TowerDefenseCharacter target;
    public TowerDefenseCharacter magneticTarget;
    public HashSet<string> trackHitNames;
    public int trackSearchInterval;
    public int trackNoTargetInterval;
    public int penetrateNum;
    /// <summary>Remembered pierce targets past BulletField's three inline tiers.</summary>
    public HashSet<ulong> penetratingTargetIds;
    public ulong lastHitInstanceId;

    // Zones
    public bool portalReleased;
    public Node zoneExclusionOwner;
    public ulong zoneExclusionExpiryFrame;

    // Lifecycle events
    public bool landOverSubscribed;
    public bool lifecycleSubscribed;
    public bool lifecycleTerminalEmitted;
    public int lifecycleOwnerSequence;
    public int lifecycleSlot;

    // Absorb and tweens
    public bool absorbOpen;
    public float absorbDuration;
    public float absorbTimer;
    public float absorbScale;
    public float absorbSpin;
    public Vector2 absorbStartPos;
    public Vector2 absorbTargetPos;
    public Vector2 absorbControlPos;
    public Vector2 spawnTweenStartPos;
    public Vector2 spawnTweenOffset;
    public float spawnTweenDuration;
    public float spawnTweenTimer;
    public Tween.EaseType spawnTweenEase;
    public Tween.TransitionType spawnTweenTrans;

    // Visuals
    public BulletRenderMode renderMode;
    public int staticAtlasEntryIndex;
    public int animDefId;
    public float animElapsedTimer;
    public int animFrameMax;
    public double animFrameRate;
    public Vector2 animOffset;
    public bool flipX;
    public float rotation;
    public float rotateScale;
    public bool rotateFollowVelocity;
    public float spriteRotation;
    public float spriteRotationCos;
    public float spriteRotationSin;
}
