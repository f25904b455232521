/*
 * Runs a shooter's fire cycle and builds BulletField shots for it and for other callers. Each
 * physics tick counts the cooldown down and, once it is free and no volley is waiting, seeds a
 * random generator, resolves one projectile per check into _volley, and either fires at once or
 * sets _pending and waits for the shoot clip's event or its end. _pending, _seed and _volley carry
 * a volley from that choice to FireVolley, so only one volley is in flight at a time. Each shot
 * then goes down the static chain: data to config, config to a prepared BulletData template, and
 * template plus velocity and overrides to BulletField.Spawn.
 */
using System;
using Godot;
using Godot.Collections;
using static TowerDefenseEnum;

/// <summary>
/// Fires its character's projectiles: every fireInterval, while an enemy is ahead in its row (or
/// always with fireDirect), it picks the volley's projectiles (OnConfirmProjectile), plays the
/// shoot clip and at its "fire" event shoots fireNum of each check (OnFireVolley, OnFireOver).
/// The static Create* calls put one projectile into the BulletField for any shooter.
/// </summary>
public class FireComponent : CharacterComponentRuntime
{
    // BulletField's catapult gravity: the arc's flight time is worked out with it.
    private const double CatapultGravity = 2000.0;

    /// <summary>
    /// OnBound replaces this with a deep copy of the definition's list; each volley resolves one
    /// projectile per entry and shoots fireNum of each, from that entry's fireOffset with its
    /// velocity.
    /// </summary>
    public Array<FireComponentCheck> fireCheckList = new();
    /// <summary>
    /// Seconds between volleys, counted from when a volley is chosen, not from when it fires, so
    /// time spent in the shoot clip is part of the interval.
    /// </summary>
    public float fireInterval = 1.5f;
    /// <summary>
    /// Zero or less spawns no shots, but OnFireVolley and OnFireOver are still raised.
    /// </summary>
    public int fireNum = 1;
    // In cells; -1 for no limit. checkLength is how far ahead an enemy makes it fire.
    public float fireLength = -1;
    public float checkLength = -1;
    // Fire without waiting for an enemy ahead.
    public bool fireDirect;

    /// <summary>
    /// Raised per check index while the volley is chosen, before any clip plays; the data passed is
    /// the same instance that FireVolley later shoots.
    /// </summary>
    public event Action<int, TowerDefenseProjectileCreateData> OnConfirmProjectile;
    /// <summary>
    /// Carries the seed that chose this volley's projectiles, raised just before the shots spawn.
    /// </summary>
    public event Action<ulong> OnFireVolley;
    /// <summary>
    /// Raised after the shots, or without shots when spawnProjectiles is off; a volley dropped
    /// because the character died or was released raises neither this nor OnFireVolley.
    /// </summary>
    public event Action OnFireOver;

    /// <summary>
    /// Keeps falling below zero while no enemy is ahead, so a volley is chosen on the first tick an
    /// enemy appears.
    /// </summary>
    private double _cooldown;
    /// <summary>
    /// True from the start of the shoot clip until FireVolley runs; it blocks choosing a new volley
    /// and makes the clip's event and its end fire only once between them.
    /// </summary>
    private bool _pending;
    private ulong _seed;
    /// <summary>
    /// One slot per check; a check with no projectile leaves its slot null, and a null slot spawns
    /// nothing.
    /// </summary>
    private TowerDefenseProjectileCreateData[] _volley = System.Array.Empty<TowerDefenseProjectileCreateData>();

    private FireComponentDefinition Definition => ComponentDefinition as FireComponentDefinition;

    /// <summary>
    /// Copies the definition's settings, then hooks the sprite's animation events;
    /// OnRuntimeReleased unhooks the same handlers.
    /// </summary>
    protected override void OnBound()
    {
        var definition = Definition;
        if (definition != null)
        {
            // A copy: characters rename their own projectiles.
            fireCheckList = definition.fireCheckList.Duplicate(true);
            fireInterval = definition.fireInterval;
            fireNum = definition.fireNum;
            fireLength = definition.fireLength;
            checkLength = definition.checkLength;
            fireDirect = definition.fireDirect;
        }
        if (GodotObject.IsInstanceValid(Owner.sprite))
        {
            Owner.sprite.OnAnimeEvent += AnimeEvent;
            Owner.sprite.OnAnimeCompleted += AnimeCompleted;
        }
    }

    /// <summary>
    /// Unhooks the sprite so a released component no longer reacts to its clips.
    /// </summary>
    protected override void OnRuntimeReleased()
    {
        if (!GodotObject.IsInstanceValid(Owner.sprite))
            return;
        Owner.sprite.OnAnimeEvent -= AnimeEvent;
        Owner.sprite.OnAnimeCompleted -= AnimeCompleted;
    }

    protected override void OnPhysicsProcess(double delta)
    {
        // Counts down on every tick, even while a volley is pending or no enemy is ahead.
        _cooldown -= delta;
        // Nothing is chosen while cooling down, mid-volley, with no checks, dead, asleep, without
        // gameplay authority, or with no enemy ahead unless fireDirect is set.
        if (_cooldown > 0 || _pending || fireCheckList.Count == 0 || Owner.IsDie() || Owner.IsSleep()
            || !TowerDefenseManager.HasGameplayAuthority || (!fireDirect && !HasTargetAhead()))
            return;
        // The cooldown restarts here, before the clip plays.
        _cooldown = fireInterval;
        // Two 32-bit draws make one 64-bit seed; every random choice of the volley comes from a
        // generator with that seed, so the same seed gives the same projectiles.
        _seed = ((ulong)GD.Randi() << 32) | GD.Randi();
        using var rand = new RandomNumberGenerator { Seed = _seed };
        _volley = new TowerDefenseProjectileCreateData[fireCheckList.Count];
        for (int i = 0; i < _volley.Length; i++)
        {
            _volley[i] = fireCheckList[i]?.projectile?.GetProjectile(rand);
            OnConfirmProjectile?.Invoke(i, _volley[i]);
        }
        // No shoot clip, no sprite, or a sprite without that clip fires the volley on this same
        // tick.
        string clip = Definition?.shootClip ?? "";
        if (clip.Length == 0 || !GodotObject.IsInstanceValid(Owner.sprite) || !Owner.sprite.HasClip(clip))
        {
            FireVolley();
            return;
        }
        // Otherwise the clip plays once with idle queued after it, and the volley waits for the
        // clip's fire event or its end.
        _pending = true;
        Owner.sprite.SetAnimation(clip, false);
        Owner.sprite.AddAnimation(Owner.idleAnimeClip);
    }

    private void AnimeEvent(string command, Variant argument)
    {
        // The event name is "fire" when there is no definition or its fireEvent is null.
        if (_pending && command == (Definition?.fireEvent ?? "fire"))
            FireVolley();
    }

    // A shoot clip without a fire event still shoots when it ends.
    private void AnimeCompleted(string clip)
    {
        // When the fire event has already fired the volley, _pending is false by now and the
        // clip's end does nothing.
        if (_pending && clip == Definition?.shootClip)
            FireVolley();
    }

    private void FireVolley()
    {
        // Cleared before the checks below, so a dropped volley still frees the cycle for the next
        // one.
        _pending = false;
        if (IsReleased || Owner.IsDie())
            return;
        OnFireVolley?.Invoke(_seed);
        // With no definition shots spawn; with spawnProjectiles off only the events are raised.
        if (Definition?.spawnProjectiles ?? true)
        {
            // Lobbed shots land on the nearest enemy ahead.
            var target = GetTargetAhead();
            // Bounded by both lengths in case fireCheckList was replaced or resized after the
            // volley was chosen.
            for (int i = 0; i < _volley.Length && i < fireCheckList.Count; i++)
            {
                for (int n = 0; n < fireNum; n++)
                {
                    // Each shot is locked to the shooter's row, takes the data's own collision
                    // flags (-1), and a positive fireLength caps its range.
                    CreateProjectileByData(i, fireCheckList[i].velocity, _volley[i], -1, Owner.camp, Vector2.Zero,
                        new BulletFieldSpawnOverrides { gridYOverride = Owner.gridPos.Y, fireLengthOverride = fireLength > 0 ? fireLength : null }, target);
                }
            }
        }
        OnFireOver?.Invoke();
    }

    private bool HasTargetAhead()
    {
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager))
            return false;
        return manager.GetCharacterHasTargetFromRect(Owner, GetAheadRect(manager), true);
    }

    private TowerDefenseCharacter GetTargetAhead()
    {
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager))
            return null;
        // Nearest by horizontal distance only; on a tie the first target found is kept.
        float x = Owner.GetLogicalGlobalPosition().X;
        TowerDefenseCharacter nearest = null;
        foreach (var target in manager.GetCharacterTargetFromRect(Owner, GetAheadRect(manager), true))
        {
            if (nearest == null || Mathf.Abs(target.GetLogicalGlobalPosition().X - x) < Mathf.Abs(nearest.GetLogicalGlobalPosition().X - x))
                nearest = target;
        }
        return nearest;
    }

    // The lane ahead of the character up to checkLength cells (or the ground's edge).
    private Rect2 GetAheadRect(TowerDefenseManager manager)
    {
        Rect2 ground = manager.GetGroundRect();
        float x = Owner.GetLogicalGlobalPosition().X;
        float forward = ShotDirection;
        // With checkLength 3, 80-pixel cells and forward -1, a shooter at x 500 watches x 260 to
        // 500; with no checkLength it watches up to the ground's edge in the facing direction.
        float end = checkLength > 0 ? x + forward * checkLength * manager.GetMapGridSize().X : forward > 0 ? ground.End.X : ground.Position.X;
        // Min and Abs keep the width positive whichever way the shooter faces; the rect spans the
        // ground's full height, and the true passed with it to the lookups keeps the search to the
        // shooter's row.
        return new Rect2(Mathf.Min(x, end), ground.Position.Y, Mathf.Abs(end - x), ground.Size.Y);
    }

    /// <summary>
    /// Shoots one projectile of check checkIndex from its muzzle (plus offset); velocity is turned
    /// to the character's forward. collisionFlags -1 takes the data's.
    /// </summary>
    public void CreateProjectileByData(int checkIndex, Vector2 velocity, TowerDefenseProjectileCreateData data, int collisionFlags,
        CHARACTER_CAMP camp, Vector2 offset, BulletFieldSpawnOverrides overrides = null, TowerDefenseCharacter target = null)
    {
        // An out-of-range index, such as -1, shoots from the character's origin.
        Vector2 muzzle = checkIndex >= 0 && checkIndex < fireCheckList.Count ? fireCheckList[checkIndex].fireOffset : Vector2.Zero;
        // Only the muzzle's X mirrors with the body; its Y is a height, so -muzzle.Y becomes the
        // shot's ground height.
        Vector2 position = Owner.GetLogicalGlobalPosition() + new Vector2(muzzle.X * GetProjectileFacing(Owner), muzzle.Y);
        // Velocities are authored pointing forward: a zombie-camp plant with velocity (300, 0)
        // fires (-300, 0), and the same plant mirrored fires (300, 0).
        CreateProjectilePositionByData(Owner, target, -muzzle.Y, position, new Vector2(velocity.X * ShotDirection, velocity.Y), data,
            collisionFlags, camp, offset, overrides);
    }

    // Forward for the character's shots: a zombie's art faces left, and a plant of the zombies'
    // camp shoots left; a mirrored body turns both round.
    private float ShotDirection => (Owner is TowerDefenseZombie || Owner.camp == CHARACTER_CAMP.ZOMBIE ? -1f : 1f) * GetProjectileFacing(Owner);

    /// <summary>1 when the body is drawn as authored, -1 when it is mirrored.</summary>
    public static float GetProjectileFacing(TowerDefenseCharacter character)
    {
        // A freed character counts as drawn as authored.
        if (!GodotObject.IsInstanceValid(character))
            return 1f;
        // transformPoint decides when it exists; a negative X axis comes from a negative
        // horizontal scale or a rotation past a quarter turn.
        Transform2D transform = GodotObject.IsInstanceValid(character.transformPoint) ? character.transformPoint.GlobalTransform : character.GlobalTransform;
        return transform.X.X < 0 ? -1f : 1f;
    }

    /// <summary>
    /// The generic form for callers holding a subtype; it forwards unchanged to
    /// CreateProjectilePositionByData.
    /// </summary>
    public static void CreateProjectilePosition<T>(T character, TowerDefenseCharacter target, double groundHeight, Vector2 globalPosition,
        Vector2 velocity, TowerDefenseProjectileCreateData data, int collisionFlags, CHARACTER_CAMP camp, Vector2 offset = default,
        BulletFieldSpawnOverrides spawnOverrides = null) where T : TowerDefenseCharacter
        => CreateProjectilePositionByData(character, target, groundHeight, globalPosition, velocity, data, collisionFlags, camp, offset, spawnOverrides);

    /// <summary>
    /// For shots with no target and no offset.
    /// </summary>
    public static void CreateProjectilePosition(TowerDefenseCharacter character, double groundHeight, Vector2 globalPosition, Vector2 velocity,
        TowerDefenseProjectileCreateData data, int collisionFlags, CHARACTER_CAMP camp, BulletFieldSpawnOverrides overrides = null)
        => CreateProjectilePositionByData(character, null, groundHeight, globalPosition, velocity, data, collisionFlags, camp, default, overrides);

    /// <summary>The data's projectile; collisionFlags -1 takes the data's.</summary>
    public static void CreateProjectilePositionByData(TowerDefenseCharacter character, TowerDefenseCharacter target, double groundHeight,
        Vector2 globalPosition, Vector2 velocity, TowerDefenseProjectileCreateData data, int collisionFlags, CHARACTER_CAMP camp,
        Vector2 offset = default, BulletFieldSpawnOverrides overrides = null)
    {
        if (data == null)
            return;
        // Any negative value, not only -1, falls back to the data's collision flags.
        CreateProjectilePositionByConfig(character, target, groundHeight, globalPosition, velocity, data.BuildConfig(),
            collisionFlags < 0 ? data.collisionFlags : collisionFlags, camp, offset, overrides);
    }

    public static void CreateProjectilePositionByConfig(TowerDefenseCharacter character, TowerDefenseCharacter target, double groundHeight,
        Vector2 globalPosition, Vector2 velocity, TowerDefenseProjectileConfig config, int collisionFlags, CHARACTER_CAMP camp,
        Vector2 offset = default, BulletFieldSpawnOverrides overrides = null)
    {
        // One shot from a freshly prepared burst; its speed is the length of velocity.
        if (TryPrepareProjectileBurstPositionByConfig(character, target, groundHeight, globalPosition + offset, config, collisionFlags, camp, out var burst))
            SpawnPreparedProjectileBurstItem(burst, velocity, velocity.Length(), overrides);
    }

    /// <summary>A bullet prepared once for a burst of shots from the same point.</summary>
    public sealed class ProjectileBurst
    {
        internal BulletField field;
        /// <summary>
        /// The shot's fields as set at preparation; each spawned shot starts from it.
        /// </summary>
        internal BulletData template;
    }

    /// <summary>
    /// Prepares the bullet of config fired from globalPosition, groundHeight above the ground;
    /// false when it cannot be fired (no field, or a config the field cannot draw).
    /// </summary>
    public static bool TryPrepareProjectileBurstPositionByConfig(TowerDefenseCharacter character, TowerDefenseCharacter target,
        double groundHeight, Vector2 globalPosition, TowerDefenseProjectileConfig config, int collisionFlags, CHARACTER_CAMP camp,
        out ProjectileBurst burst)
    {
        burst = null;
        var manager = TowerDefenseManager.Instance;
        var field = BulletField.EnsureMountedOnCharacterNode();
        // Fails without a config, manager or field, or when the field rejects the config; the
        // callers then spawn nothing.
        if (config == null || !GodotObject.IsInstanceValid(manager) || !GodotObject.IsInstanceValid(field)
            || !field.TryPrepareProjectileChange(config, out var prepared))
            return false;
        // The cell of the firing point gives the shot's cell and row until a row override replaces
        // them.
        Vector2I gridPos = manager.GetMapGridPos(globalPosition);
        // rect is the ground grown by one cell width on each side, hitBoxScale is config.size over
        // 20 (size 20 gives 1), trackNoTargetInterval is four times the search interval,
        // fireLength -1 sets no range until an override does, and height and z both start at
        // groundHeight.
        var b = new BulletData
        {
            config = config,
            fireCharacter = character,
            spawnSourceInstanceId = GodotObject.IsInstanceValid(character) ? character.GetInstanceId() : 0,
            camp = camp,
            collisionFlags = collisionFlags,
            fireMethodFlags = prepared.FireMethodFlags,
            damage = config.baseDamage,
            damageFlags = prepared.DamageFlags,
            projectileHeight = CHARACTER_HEIGHT.LOW,
            checkHeight = true,
            target = target,
            pos = globalPosition,
            savePos = globalPosition,
            gridPos = gridPos,
            gridY = gridPos.Y,
            rect = manager.GetGroundRect().Grow(manager.GetMapGridSize().X),
            hitBoxScale = config.size / 20f,
            fireLength = -1,
            height = groundHeight,
            z = groundHeight,
            collisionEnabled = true,
            penetrateNum = prepared.PenetrateNum,
            trackSearchInterval = prepared.TrackSearchInterval,
            trackNoTargetInterval = prepared.TrackSearchInterval * 4,
            rotateScale = prepared.RotateScale,
            rotateFollowVelocity = prepared.RotateFollowVelocity,
            renderMode = prepared.RenderMode,
            behaviorProgramId = prepared.BehaviorProgramId,
            animDefId = prepared.AnimationDefinitionId,
            animOffset = prepared.AnimationOffset,
            animFrameMax = prepared.AnimationFrameMax,
            animFrameRate = prepared.AnimationFrameRate,
            staticAtlasEntryIndex = -1,
            extId = -1,
            lifecycleSlot = -1,
            absorbScale = 1f,
        };
        BulletField.SetSpriteRotation(ref b, prepared.AnimationRotation);
        burst = new ProjectileBurst { field = field, template = b };
        return true;
    }

    /// <summary>One shot of a prepared burst, flying with velocity (speed for tracking shots).</summary>
    public static void SpawnPreparedProjectileBurstItem(ProjectileBurst burst, Vector2 velocity, float speed, BulletFieldSpawnOverrides overrides = null)
    {
        // A freed field drops the shot without spawning.
        if (burst == null || !GodotObject.IsInstanceValid(burst.field))
            return;
        BulletData b = burst.template;
        double launchSpeed = speed;
        // Mods may change the shot's damage, speed and velocity as it is fired.
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.ModifyProjectile(b.fireCharacter, b.config?.name, ref b.damage, ref launchSpeed, ref velocity, b.attribution);
        // Speed, velocity and facing are taken after the mods, so a mod that reverses the velocity
        // also flips the sprite below unless overridden.
        b.vel = velocity;
        b.speed = (float)launchSpeed;
        b.fireDirX = velocity.X < 0 ? -1f : 1f;
        if (overrides != null)
        {
            if (overrides.gridYOverride is int gridY)
            {
                // A row override moves both gridY and the cell's row and sets lockGridY.
                b.gridY = gridY;
                b.gridPos = new Vector2I(b.gridPos.X, gridY);
                b.lockGridY = true;
            }
            // Each null override keeps the prepared value; suppressGameplay is copied as given.
            b.checkAll = overrides.checkAllOverride ?? b.checkAll;
            b.checkHeight = overrides.checkHeightOverride ?? b.checkHeight;
            b.fireMethodFlags = overrides.fireMethodFlagsOverride ?? b.fireMethodFlags;
            b.suppressGameplay = overrides.suppressGameplay;
            if (overrides.fireLengthOverride is float length)
            {
                b.fireLength = length;
                // Range in pixels: a fireLength of 3 with 80-pixel cells gives checkDistance 240.
                b.checkDistance = length * TowerDefenseManager.Instance.GetMapGridSize().X;
            }
            if (overrides.catapultStartPositionOverride is Vector2 start)
                b.pos = b.savePos = start;
        }
        // Without an override the sprite flips when the shot flies left.
        b.flipX = overrides?.flipXOverride ?? b.fireDirX < 0;
        // Rotation follows the velocity's angle only for rotateFollowVelocity configs; others
        // start at 0.
        b.rotation = overrides?.initialRotationOverride ?? (b.rotateFollowVelocity ? velocity.Angle() : 0f);
        // Tracking shots always get trackOpen and checkAll, even over a checkAll override.
        if ((b.fireMethodFlags & (int)PROJECTILE_FIRE_METHOD_FLAG.TRACK) != 0)
        {
            b.trackOpen = true;
            b.checkAll = true;
        }
        // Catapult aiming runs last, after the overrides, and replaces vel, fireDirX and flipX
        // with the arc's own.
        if ((b.fireMethodFlags & (int)PROJECTILE_FIRE_METHOD_FLAG.CATAPULT) != 0)
            AimCatapult(ref b, overrides?.catapultTargetPositionOverride);
        burst.field.Spawn(b);
    }

    // The arc up to the config's catapult height and down onto the target (or where it stood).
    private static void AimCatapult(ref BulletData b, Vector2? targetPosition)
    {
        // The aim is the override first, then the live target's position, then the start plus the
        // velocity vector.
        Vector2 aim = targetPosition
            ?? (GodotObject.IsInstanceValid(b.target) ? b.target.GetLogicalGlobalPosition() : b.pos + b.vel);
        // At least 1, so a zero or negative height still gives an arc and a flight time above
        // zero.
        double arcHeight = Math.Max(1.0, b.config.catapultHeight);
        b.catapultOpen = true;
        // Collision stays off for the arc.
        b.collisionEnabled = false;
        b.catapultTargetPos = aim;
        // Rise time to the apex plus fall time from the apex to the ground: arcHeight 200 from
        // height 0 gives about 0.447 s plus 0.447 s, so 0.894 s.
        b.catapultTime = Math.Sqrt(2.0 * arcHeight / CatapultGravity) + Math.Sqrt(2.0 * (b.height + arcHeight) / CatapultGravity);
        // Upward speed that reaches the apex under CatapultGravity: arcHeight 200 gives about -894
        // per second.
        b.ySpeed = -Math.Sqrt(2.0 * CatapultGravity * arcHeight);
        // Horizontal speed covers the distance in the flight time: 447 pixels over 0.894 s gives
        // 500 per second.
        b.vel = (aim - b.pos) / (float)b.catapultTime;
        b.fireDirX = b.vel.X < 0 ? -1f : 1f;
        b.flipX = b.fireDirX < 0;
    }
}
