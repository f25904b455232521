/*
 * Per-frame helpers for projectile rendering, ground caching and motion. Animated-mesh bullets are
 * grouped by shared render bucket into pooled build jobs: rows go into jobs, each bucket's
 * capacity is reserved, then each job appends per-bullet transforms plus animation clock values.
 * Projectile config changes are turned into cached prepared changes, keyed by config and the atlas
 * cache version, and applied to live bullets in place. A ground-height snapshot of the map grid is
 * rebuilt only when the map, its revision, its column count or a subscribed height curve changes.
 * Gravity, fall, catapult, tracking and straight motion can run in parallel when no characters,
 * zones or grid exist, with per-bullet result bits left for serial reconciliation.
 */
using Godot;
using System.Collections.Generic;
using System;

public partial class BulletField : Node2D // BulletField.cs
{
    /// <summary>
    /// Turns each non-empty row bucket into one segment covering the whole row list. Rows whose
    /// draw context resolves to the same unified bucket merge into one job, and the job's
    /// BulletCount grows by each row's size. Rows the renderer declines are skipped.
    /// </summary>
    private void PrepareHomogeneousAnimatedMeshBuildJobs(AnimateMultiMeshRenderer renderer, int definitionId)
    {
        foreach (KeyValuePair<int, List<int>> pair in _rowBuckets)
        {
            var indices = pair.Value;
            if (indices.Count <= 0 || !renderer.TryPrepareSimpleDrawContext(definitionId, pair.Key, indices.Count, out var context))
            {
                continue;
            }

            // Lookup by bucket means two rows that share a bucket add two segments to the same job
            // rather than creating two jobs.
            var job = GetOrCreateAnimatedMeshBuildJob(context.Bucket);
            job.Segments.Add(new AnimatedMeshBuildSegment(indices, 0, indices.Count));
            job.BulletCount += indices.Count;
        }
    }

    /// <summary>
    /// Walks only the indices collected during the frame, not every bullet.
    /// </summary>
    private void SubmitAnimatedMeshShadows()
    {
        for (int candidateIndex = 0; candidateIndex < _animMeshShadowCandidateCount; candidateIndex++)
        {
            int i = _animMeshShadowCandidateIndices[candidateIndex];
            ref var b = ref _data[i];
            // Rechecked because a bullet can be despawned or switched to another render mode after
            // it was collected.
            if (!b.active || b.renderMode != BulletRenderMode.ANIMATED_MESH)
            {
                continue;
            }

            SubmitBulletShadow(b.gridY, ref b);
        }
    }

    /// <summary>
    /// Appends the index to the candidate array and bumps the shared count. Nothing here resets the
    /// count or checks the array size.
    /// </summary>
    private void CollectAnimatedMeshShadowCandidate(int index, ref BulletData b)
    {
        if (!IsAnimatedMeshShadowCandidate(ref b))
        {
            return;
        }

        _animMeshShadowCandidateIndices[_animMeshShadowCandidateCount++] = index;
    }

    /// <summary>
    /// Uses z when it is positive and falls back to height otherwise. The result must lie strictly
    /// between 0 and 600. For example, z 0 with height 120 qualifies, while z 650 does not. Being
    /// static, it can be called from parallel motion workers.
    /// </summary>
    private static bool IsAnimatedMeshShadowCandidate(ref BulletData b)
    {
        if (!b.active || b.renderMode != BulletRenderMode.ANIMATED_MESH || b.config == null)
        {
            return false;
        }

        double shadowHeight = b.z > 0.0 ? b.z : b.height;
        return shadowHeight > 0.0 && shadowHeight < 600.0;
    }

    /// <summary>
    /// Reserves each bucket for its job's full BulletCount before any job appends with the
    /// reserved-append call. Bullets later skipped for a bad texel leave part of that reservation
    /// unused.
    /// </summary>
    private void ReserveAnimatedMeshBuildJobs()
    {
        for (int i = 0; i < _animMeshActiveBuildJobs.Count; i++)
        {
            var job = _animMeshActiveBuildJobs[i];
            job.Bucket.RenderBucket.ReserveCapacity(job.BulletCount);
        }
    }

    /// <summary>
    /// Keeps a reference count of live animated-mesh bullets per definition id. It also grows the
    /// per-definition context arrays so the id can index them: id 10 needs a length of at least 11.
    /// Negative ids, such as -1 for static bullets, are ignored.
    /// </summary>
    private void AddAnimatedMeshDefinition(int definitionId)
    {
        if (definitionId < 0)
        {
            return;
        }

        EnsureAnimatedMeshContextCapacity(definitionId + 1);
        // A missing key leaves count at 0, so the first add stores 1.
        _animMeshDefinitionCounts.TryGetValue(definitionId, out int count);
        _animMeshDefinitionCounts[definitionId] = count + 1;
    }

    /// <summary>
    /// Mirrors AddAnimatedMeshDefinition. A count of 1 removes the key so the dictionary holds only
    /// definitions in use. Unknown or negative ids are ignored, so an extra remove cannot drive a
    /// count below zero.
    /// </summary>
    private void RemoveAnimatedMeshDefinition(int definitionId)
    {
        if (definitionId < 0 || !_animMeshDefinitionCounts.TryGetValue(definitionId, out int count))
        {
            return;
        }

        if (count <= 1)
        {
            _animMeshDefinitionCounts.Remove(definitionId);
            return;
        }

        _animMeshDefinitionCounts[definitionId] = count - 1;
    }

    /// <summary>
    /// Adds the range [start, start + count) of row as a segment. A missing job or an empty range
    /// does nothing, so callers can flush without checking first.
    /// </summary>
    private static void FlushAnimatedMeshBuildSegment(AnimatedMeshBuildJob? job, List<int> row, int start, int count)
    {
        if (job == null || count <= 0)
        {
            return;
        }

        job.Segments.Add(new AnimatedMeshBuildSegment(row, start, count));
        job.BulletCount += count;
    }

    /// <summary>
    /// Job objects come from a pool in order of first use: the n-th new bucket in a frame gets pool
    /// slot n. The pool grows by one object only when every existing one is already active.
    /// </summary>
    private AnimatedMeshBuildJob GetOrCreateAnimatedMeshBuildJob(AnimateMultiMeshRenderer.UnifiedBucket bucket)
    {
        if (_animMeshBuildJobLookup.TryGetValue(bucket, out var existing))
        {
            return existing;
        }

        int jobIndex = _animMeshActiveBuildJobs.Count;
        if (jobIndex >= _animMeshBuildJobPool.Count)
        {
            _animMeshBuildJobPool.Add(new AnimatedMeshBuildJob());
        }

        var job = _animMeshBuildJobPool[jobIndex];
        job.Bucket = bucket;
        _animMeshBuildJobLookup.Add(bucket, job);
        _animMeshActiveBuildJobs.Add(job);
        return job;
    }

    /// <summary>
    /// Appends one reserved entry per drawable bullet in the job's segments, then adds the number
    /// actually written to the bucket's RootCount in one step.
    /// </summary>
    private void BuildAnimatedMeshJob(int jobIndex)
    {
        var job = _animMeshActiveBuildJobs[jobIndex];
        int lastDefinitionId = -1;
        int simpleBaseTexel = -1;
        int visibleCount = 0;
        for (int segmentIndex = 0; segmentIndex < job.Segments.Count; segmentIndex++)
        {
            var segment = job.Segments[segmentIndex];
            int end = segment.Start + segment.Count;
            for (int i = segment.Start; i < end; i++)
            {
                ref var bullet = ref _data[segment.Row[i]];
                // Consecutive bullets usually share a definition, so the definition lookup is
                // repeated only when the id changes.
                if (bullet.animDefId != lastDefinitionId)
                {
                    lastDefinitionId = bullet.animDefId;
                    simpleBaseTexel = _animRenderer.GetDefinition(lastDefinitionId)?.simpleAnimationBaseTexel ?? -1;
                }

                // The unsigned cast turns -1 (missing definition) into a huge value, so one
                // comparison skips both negative texels and any above 16777215.
                if (unchecked((uint)simpleBaseTexel) > 16777215u)
                {
                    continue;
                }

                Transform2D xform = BuildAnimatedMeshTransform(ref bullet);
                // Writes the bullet's own elapsed timer and rate, not a computed frame.
                job.Bucket.RenderBucket.AppendGpuClockSimpleReserved(
                    xform,
                    simpleBaseTexel,
                    bullet.animElapsedTimer,
                    (float)bullet.animFrameRate);
                visibleCount++;
            }
        }

        job.Bucket.RootCount += visibleCount;
    }

    /// <summary>
    /// Returns 1, 2, 3 and so on, and never 0. When the counter reaches int.MaxValue, the rows
    /// array is zeroed and numbering restarts at 1, so no cleared entry can equal a token issued
    /// afterwards.
    /// </summary>
    private int NextAnimatedMeshContextToken()
    {
        if (_animMeshDrawContextToken == int.MaxValue)
        {
            Array.Clear(_animMeshDrawContextRows, 0, _animMeshDrawContextRows.Length);
            _animMeshDrawContextToken = 0;
        }

        return ++_animMeshDrawContextToken;
    }

    /// <summary>
    /// Grows the six per-definition arrays together so any index valid for one is valid for all.
    /// Capacity starts at 8 or the current length and doubles: with length 0 and required 9, it
    /// becomes 16. Array.Resize keeps existing entries.
    /// </summary>
    private void EnsureAnimatedMeshContextCapacity(int required)
    {
        if (_animMeshDrawContexts.Length >= required)
        {
            return;
        }

        int capacity = Math.Max(8, _animMeshDrawContexts.Length);
        while (capacity < required)
        {
            capacity *= 2;
        }

        Array.Resize(ref _animMeshDrawContexts, capacity);
        Array.Resize(ref _animMeshDrawRenderBuckets, capacity);
        Array.Resize(ref _animMeshDrawMetadataBaseTexels, capacity);
        Array.Resize(ref _animMeshDrawRootCounts, capacity);
        Array.Resize(ref _animMeshTouchedDefinitionIds, capacity);
        Array.Resize(ref _animMeshDrawContextRows, capacity);
    }

    /// <summary>
    /// Gives the current frame: the bullet's phase offset plus the global timer times the frame
    /// rate, wrapped into [0, frameMax). With timer 2, global 1.5 s, rate 10 and max 12, that is 2
    /// + 15 = 17, which wraps to 5. With no frames or no rate, the raw timer is returned.
    /// </summary>
    private float GetAnimatedMeshFrame(ref BulletData b)
    {
        if (b.animFrameMax <= 0 || b.animFrameRate <= 0.0)
        {
            return b.animElapsedTimer;
        }

        return NormalizeAnimatedMeshFrame(
            b.animElapsedTimer + (float)(_animMeshGlobalTimer * b.animFrameRate),
            b.animFrameMax);
    }

    /// <summary>
    /// Inverse of GetAnimatedMeshFrame: it recovers the phase offset that would show the given
    /// frame now. With frame 5, global 1.5 s, rate 10 and max 12, that is 5 - 15 = -10, which wraps
    /// to 2.
    /// </summary>
    private float GetAnimatedMeshPhaseFromFrame(float frame, int frameMax, double frameRate)
    {
        if (frameMax <= 0 || frameRate <= 0.0)
        {
            return frame;
        }

        return NormalizeAnimatedMeshFrame(frame - (float)(_animMeshGlobalTimer * frameRate), frameMax);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up by frameMax: -3
    /// with max 12 gives 9.
    /// </summary>
    private static float NormalizeAnimatedMeshFrame(float frame, int frameMax)
    {
        if (frameMax <= 0)
        {
            return frame;
        }

        frame %= frameMax;
        if (frame < 0f)
        {
            frame += frameMax;
        }
        return frame;
    }

    /// <summary>
    /// Builds the on-screen transform from the chosen rotation basis, the config scale (or one when
    /// there is no config), the absorb scale factor and the render position.
    /// </summary>
    private Transform2D BuildAnimatedMeshTransform(ref BulletData b)
    {
        GetAnimatedMeshBasis(ref b, out float cosine, out float sine);
        Vector2 scale = b.config != null ? b.config.scale : Vector2.One;
        scale *= GetAbsorbVisualScale(ref b);
        Vector2 pos = GetRenderPos(ref b);
        Transform2D xform = BuildProjectileVisualTransformFromBasis(
            cosine, sine, b.flipX, b.spriteRotationCos, b.spriteRotationSin, scale, pos);
        if (b.animOffset != Vector2.Zero)
        {
            // The offset runs along the transform's own axes, so it rotates and scales with the
            // sprite. With scale 2, an offset of (10, 0) moves the origin 20 units along the
            // facing direction.
            xform.Origin += xform.X * b.animOffset.X + xform.Y * b.animOffset.Y;
        }
        return xform;
    }

    /// <summary>
    /// Picks the facing source by priority: falling bullets use horizontal velocity with ySpeed;
    /// tracking bullets use their angle; catapult or gravity bullets use vel.X with ySpeed if they
    /// follow velocity; other velocity followers use vel; all others use rotation.
    /// </summary>
    private static void GetAnimatedMeshBasis(ref BulletData b, out float cosine, out float sine)
    {
        if (b.useFall)
        {
            SetBasisFromVelocity(new Vector2(b.vel.X, (float)b.ySpeed), out cosine, out sine);
            return;
        }
        if (b.trackOpen)
        {
            SetBasisFromAngle(b.rotation, out cosine, out sine);
            return;
        }
        if ((b.catapultOpen || b.useGravity) && b.rotateFollowVelocity)
        {
            SetBasisFromVelocity(new Vector2(b.vel.X, (float)b.ySpeed), out cosine, out sine);
            return;
        }
        if (b.rotateFollowVelocity)
        {
            SetBasisFromVelocity(b.vel, out cosine, out sine);
            return;
        }

        SetBasisFromAngle(b.rotation, out cosine, out sine);
    }

    /// <summary>
    /// An angle of exactly zero skips both trig calls and yields the identity basis.
    /// </summary>
    private static void SetBasisFromAngle(float angle, out float cosine, out float sine)
    {
        if (angle == 0f)
        {
            cosine = 1f;
            sine = 0f;
            return;
        }

        cosine = Mathf.Cos(angle);
        sine = Mathf.Sin(angle);
    }

    /// <summary>
    /// Normalises the velocity into a cosine/sine pair. For example, (3, 4) gives 0.6 and 0.8. A
    /// speed of 0.1 or less (squared length 0.01 or less) gives the identity basis instead of an
    /// unstable direction.
    /// </summary>
    private static void SetBasisFromVelocity(Vector2 velocity, out float cosine, out float sine)
    {
        float lengthSquared = velocity.LengthSquared();
        if (lengthSquared <= 0.01f)
        {
            cosine = 1f;
            sine = 0f;
            return;
        }

        float inverseLength = 1f / Mathf.Sqrt(lengthSquared);
        cosine = velocity.X * inverseLength;
        sine = velocity.Y * inverseLength;
    }

    /// <summary>
    /// Applies a config change to one live bullet through the prepared-change cache. An invalid
    /// preparation is reported with its reason and leaves the bullet untouched. Damage is reset to
    /// the new config's base damage.
    /// </summary>
    private BulletChangeInPlaceResult TryChangeBulletDataInPlace(int index, TowerDefenseProjectileConfig newConfig)
    {
        var prepared = GetOrCreatePreparedProjectileChange(newConfig);
        if (!prepared.IsValid)
        {
            RejectSpawn(newConfig, "E_CHANGE_RENDER_UNSUPPORTED", prepared.ErrorReason);
            return BulletChangeInPlaceResult.Rejected;
        }

        return ApplyPreparedProjectileChange(index, newConfig, prepared, null);
    }

    /// <summary>
    /// Applies a valid prepared change to the bullet at index. Old state is captured first, then
    /// the old behaviour and render path are released, fields are overwritten, and counters and
    /// behaviour are set up again. A bullet whose fire-method flags differ is left unchanged and
    /// reported as needing replacement.
    /// </summary>
    private BulletChangeInPlaceResult ApplyPreparedProjectileChange(
        int index,
        TowerDefenseProjectileConfig newConfig,
        in PreparedProjectileChange prepared,
        double? damageOverride)
    {
        ref var b = ref _data[index];
        var newRenderMode = prepared.RenderMode;
        int fireMethodFlags = prepared.FireMethodFlags;
        if (fireMethodFlags != b.fireMethodFlags)
        {
            return BulletChangeInPlaceResult.RequiresReplacement;
        }

        BulletRenderMode oldRenderMode = b.renderMode;
        int oldDefId = b.animDefId;
        float visualRotation = b.rotation;
        // For a bullet that will not follow velocity, its current look is frozen into rotation so
        // the switch does not snap it to a stale angle.
        if (!b.trackOpen && !prepared.RotateFollowVelocity)
        {
            visualRotation = GetCurrentVisualRotation(ref b);
        }
        float oldTimer = b.animElapsedTimer;
        // Computed from the old tracking flag, before any field is overwritten.
        bool hadPenetratingTargets =
            (fireMethodFlags & (int)FireMethodFlag.Penetrate) != 0 && !b.trackOpen;

        if (oldRenderMode != newRenderMode)
        {
            ReleaseCurrentRenderPath(oldRenderMode);
        }

        // Runs while b still holds the old config so the old behaviour can release its own state.
        ReleaseBulletBehavior(index, ref b);

        b.renderMode = newRenderMode;
        b.config = newConfig;
        b.behaviorProgramId = prepared.BehaviorProgramId;
        b.canReuseCollisionGeometry = prepared.CanReuseCollisionGeometry;
        b.staticAtlasEntryIndex = newRenderMode == BulletRenderMode.STATIC ?
            EnsureSpriteRegistered(newConfig) : -1;
        b.damage = damageOverride ?? newConfig.baseDamage;
        b.damageFlags = prepared.DamageFlags;
        b.rotateScale = prepared.RotateScale;
        b.rotateFollowVelocity = prepared.RotateFollowVelocity;
        b.trackSearchInterval = prepared.TrackSearchInterval;
        // The no-target search interval is four times the search interval: 5 becomes 20.
        b.trackNoTargetInterval = prepared.TrackSearchInterval * 4;
        b.penetrateNum = prepared.PenetrateNum;
        b.lastHitInstanceId = 0;
        b.hitOver = false;
        b.over = false;
        b.collisionEnabled = true;
        b.rotation = visualRotation;
        ApplyVelocityFollowingVisuals(ref b, prepared.AnimationRotation);

        b.animDefId = prepared.AnimationDefinitionId;
        b.animOffset = prepared.AnimationOffset;
        if (prepared.RenderMode == BulletRenderMode.ANIMATED_MESH)
        {
            // Keeps the old phase where possible, but wraps it into the new frame count: an old
            // timer of 14 with a new max of 12 becomes 2. Valid animated-mesh preparations always
            // have a positive frame max, so the % cannot divide by zero.
            b.animElapsedTimer = oldTimer >= prepared.AnimationFrameMax
                ? oldTimer % prepared.AnimationFrameMax
                : oldTimer;
        }
        else
        {
            b.animElapsedTimer = 0f;
        }
        b.animFrameMax = prepared.AnimationFrameMax;
        b.animFrameRate = prepared.AnimationFrameRate;

        ClearPenetratingTargets(index, ref b, !hadPenetratingTargets);
        if (oldRenderMode != newRenderMode)
        {
            ActivateNewRenderPath(newRenderMode);
        }
        if (oldRenderMode == BulletRenderMode.ANIMATED_MESH)
        {
            // Removal comes before the add, so switching between two animated configs with the
            // same definition leaves its count unchanged.
            RemoveAnimatedMeshDefinition(oldDefId);
        }
        if (newRenderMode == BulletRenderMode.ANIMATED_MESH)
        {
            AddAnimatedMeshDefinition(b.animDefId);
        }
        // Runs last so the behaviour starts from the fully updated bullet.
        InitializeBulletBehavior(index, ref b);
        return BulletChangeInPlaceResult.Changed;
    }

    /// <summary>
    /// Only velocity-following bullets are changed: flipping is cleared and the animation's own
    /// rotation becomes the sprite rotation.
    /// </summary>
    private static void ApplyVelocityFollowingVisuals(ref BulletData bullet, float animationRotation)
    {
        if (!bullet.rotateFollowVelocity)
        {
            return;
        }

        bullet.flipX = false;
        SetSpriteRotation(ref bullet, animationRotation);
    }

    /// <summary>
    /// Exposes the prepared-change cache to callers in the assembly. A failure is reported through
    /// RejectSpawn with the same error code as the in-place change.
    /// </summary>
    internal bool TryPrepareProjectileChange(
        TowerDefenseProjectileConfig config,
        out PreparedProjectileChange prepared)
    {
        prepared = GetOrCreatePreparedProjectileChange(config);
        if (prepared.IsValid)
        {
            return true;
        }

        RejectSpawn(config, "E_CHANGE_RENDER_UNSUPPORTED", prepared.ErrorReason);
        return false;
    }

    /// <summary>
    /// A prepared change stays usable only while the global atlas cache version is the one it was
    /// built against.
    /// </summary>
    private bool IsPreparedProjectileChangeCurrent(in PreparedProjectileChange prepared)
    {
        return prepared.IsValid &&
            prepared.AtlasCacheVersion == AdobeAnimateGlobalAtlasCache.CacheVersion;
    }

    private void ReleaseCurrentRenderPath(BulletRenderMode oldRenderMode)
    {
        if (oldRenderMode == BulletRenderMode.ANIMATED_MESH && _animMeshCount > 0)
        {
            _animMeshCount--;
        }
    }

    private void ActivateNewRenderPath(BulletRenderMode newRenderMode)
    {
        if (newRenderMode == BulletRenderMode.ANIMATED_MESH)
        {
            _animMeshCount++;
        }
    }

    /// <summary>
    /// Uses a two-level cache. The last config used is checked by reference, then a per-config
    /// dictionary; both hit only if the stored atlas cache version matches. Otherwise it compiles
    /// the behaviour, resolves the render template and builds a new entry. Failures are cached too,
    /// so repeating a bad config does no extra work until the version changes.
    /// </summary>
    private PreparedProjectileChange GetOrCreatePreparedProjectileChange(TowerDefenseProjectileConfig config)
    {
        int atlasCacheVersion = AdobeAnimateGlobalAtlasCache.CacheVersion;
        if (ReferenceEquals(config, _lastPreparedProjectileChangeConfig) &&
            _lastPreparedProjectileChange.AtlasCacheVersion == atlasCacheVersion)
        {
            return _lastPreparedProjectileChange;
        }

        if (config != null &&
            _preparedProjectileChanges.TryGetValue(config, out var cached) &&
            cached.AtlasCacheVersion == atlasCacheVersion)
        {
            _lastPreparedProjectileChangeConfig = config;
            _lastPreparedProjectileChange = cached;
            return cached;
        }

        PreparedProjectileChange prepared;
        // A null config cannot be a dictionary key, so this result lives only in the last-used
        // slot.
        if (config == null)
        {
            prepared = new PreparedProjectileChange(
                false,
                "projectile config is null",
                BulletRenderMode.STATIC,
                -1,
                Vector2.Zero,
                0,
                0.0,
                atlasCacheVersion,
                config,
                0);
        }
        else if (!TryGetOrCompileBehaviorProgram(
            config,
            out int behaviorProgramId,
            out string behaviorError))
        {
            prepared = new PreparedProjectileChange(
                false,
                $"E_BEHAVIOR_UNSUPPORTED: {behaviorError}",
                BulletRenderMode.STATIC,
                -1,
                Vector2.Zero,
                0,
                0.0,
                atlasCacheVersion,
                config,
                0);
        }
        else
        {
            var template = GetOrCreateRenderTemplate(config);
            if (!template.IsValid)
            {
                prepared = new PreparedProjectileChange(
                    false,
                    $"{template.ErrorCode}: {template.ErrorReason}",
                    template.RenderMode,
                    template.AnimationDefinitionId,
                    template.AnimationOffset,
                    0,
                    0.0,
                    atlasCacheVersion,
                    config,
                    0);
            }
            else if (template.RenderMode == BulletRenderMode.STATIC)
            {
                prepared = new PreparedProjectileChange(
                    true,
                    string.Empty,
                    BulletRenderMode.STATIC,
                    -1,
                    template.AnimationOffset,
                    0,
                    0.0,
                    atlasCacheVersion,
                    config,
                    behaviorProgramId);
            }
            else
            {
                // Effective rate is the definition rate times the absolute time scale: 24 with a
                // scale of -0.5 gives 12. A missing definition or one with no frames makes the
                // change invalid.
                var definition = AnimRenderer.GetDefinition(template.AnimationDefinitionId);
                if (definition == null || definition.frameMax <= 0)
                {
                    prepared = new PreparedProjectileChange(
                        false,
                        $"E_ANIMATION_DEFINITION_INVALID: Compact Crowd definition {template.AnimationDefinitionId} is unavailable",
                        BulletRenderMode.ANIMATED_MESH,
                        template.AnimationDefinitionId,
                        template.AnimationOffset,
                        0,
                        0.0,
                        atlasCacheVersion,
                        config,
                        0);
                }
                else
                {
                    prepared = new PreparedProjectileChange(
                        true,
                        string.Empty,
                        BulletRenderMode.ANIMATED_MESH,
                        template.AnimationDefinitionId,
                        template.AnimationOffset,
                        definition.frameMax,
                        definition.frameRate * Math.Abs(template.AnimationTimeScale),
                        atlasCacheVersion,
                        config,
                        behaviorProgramId);
                }
            }
            // Invalid results carry behaviour program id 0 and are stored like valid ones.
            _preparedProjectileChanges[config] = prepared;
        }

        _lastPreparedProjectileChangeConfig = config;
        _lastPreparedProjectileChange = prepared;
        return prepared;
    }

    /// <summary>
    /// Returns the angle the bullet currently appears at. Tracking bullets are checked first here,
    /// ahead of falling ones. Velocity-based angles fall back to 0 at a speed of 0.1 or less.
    /// </summary>
    private static float GetCurrentVisualRotation(ref BulletData b)
    {
        if (b.trackOpen)
            return b.rotation;

        if (b.useFall)
        {
            Vector2 lockedVelocity = new Vector2(b.vel.X, (float)b.ySpeed);
            if (lockedVelocity.LengthSquared() > 0.01f)
            {
                return lockedVelocity.Angle();
            }

            return 0;
        }

        if ((b.catapultOpen || b.useGravity) && b.rotateFollowVelocity)
        {
            Vector2 lockedVelocity = new Vector2(b.vel.X, (float)b.ySpeed);
            if (lockedVelocity.LengthSquared() > 0.01f)
            {
                return lockedVelocity.Angle();
            }

            return 0;
        }

        if (b.rotateFollowVelocity)
        {
            return b.vel.Angle();
        }

        return b.rotation;
    }

    /// <summary>
    /// Computes the frame's refresh phase with one modulo. The byte cast assumes the interval is at
    /// most 256.
    /// </summary>
    private void BeginSpatialCacheFrame(ulong currentFrame)
    {
        _gridRefreshPhaseForFrame = (byte)(currentFrame % (ulong)GridRefreshInterval);
    }

    /// <summary>
    /// Stores the phase at which this bullet refreshes: (interval - rand % interval) % interval.
    /// With interval 4 and rand index 5, that is phase 3. Frame 7 has 7 % 4 = 3, so it refreshes,
    /// matching (7 + 5) % 4 == 0 in the parallel path. Ground data is also filled at once.
    /// </summary>
    private void InitializeBulletSpatialCaches(int index, ref BulletData bullet)
    {
        // Preserve the historical random target-refresh phase while using one
        // shared modulo operation per frame instead of one per projectile.
        ulong counter = unchecked((ulong)(long)bullet.randFreshIndex % (ulong)GridRefreshInterval);
        _gridRefreshPhases[index] = (byte)(((ulong)GridRefreshInterval - counter) % (ulong)GridRefreshInterval);
        RefreshBulletGroundData(index, ref bullet);
    }

    private bool ShouldRefreshGrid(int index)
    {
        return _gridRefreshPhaseForFrame == _gridRefreshPhases[index];
    }

    /// <summary>
    /// Rebuilds the per-cell ground-height table only when it is marked dirty, or when the map
    /// feature, its revision or its column count changed. A rebuild resubscribes to every height
    /// curve found, fills unused or invalid slots with negative infinity, and refreshes the ground
    /// data of every active bullet.
    /// </summary>
    private void EnsureGroundHeightSnapshotForFrame()
    {
        TowerDefenseBattleFeatureMap currentFeature = _mapGridSnapshotFeature;
        ulong currentRevision = _mapGridSnapshotRevision;
        if (!_groundHeightSnapshotDirty &&
            ReferenceEquals(_groundHeightSnapshotFeature, currentFeature) &&
            _groundHeightSnapshotRevision == currentRevision &&
            _groundHeightSnapshotColumnCount == _mapGridColumnCountForFrame)
        {
            return;
        }

        // All old subscriptions are dropped first. Only curves still present are subscribed again
        // below.
        UnsubscribeGroundHeightSnapshotResources();
        _groundHeightSnapshotContainsCurve = false;
        int columnCount = _mapGridColumnCountForFrame;
        if (_mapGridGroundHeightsForFrame.Length < columnCount)
        {
            // The outer array only grows. Columns beyond the new count are cleared with the
            // sentinel further down instead.
            Array.Resize(ref _mapGridGroundHeightsForFrame, columnCount);
        }

        for (int x = 0; x < columnCount; x++)
        {
            int rowCount = _mapGridRowCountsForFrame[x];
            double[] columnHeights = _mapGridGroundHeightsForFrame[x];
            if (columnHeights == null || columnHeights.Length < rowCount)
            {
                Array.Resize(ref columnHeights, rowCount);
                _mapGridGroundHeightsForFrame[x] = columnHeights;
            }
            TowerDefenseCellInstance[] columnCells = _mapGridCellsForFrame[x];
            for (int y = 0; y < rowCount; y++)
            {
                var cell = columnCells?[y];
                if (!GodotObject.IsInstanceValid(cell))
                {
                    columnHeights[y] = double.NegativeInfinity;
                    continue;
                }

                // Sampled at 0.5 for the snapshot. The curve flag below tells
                // RefreshBulletGroundData that heights may differ from this single sample.
                columnHeights[y] = cell.GetGroundHeight(0.5);
                var heightCurve = cell.groundHeightCurve;
                if (GodotObject.IsInstanceValid(heightCurve))
                {
                    _groundHeightSnapshotContainsCurve = true;
                    SubscribeGroundHeightSnapshotResource(heightCurve);
                    var curve = heightCurve.Curve;
                    if (GodotObject.IsInstanceValid(curve))
                    {
                        SubscribeGroundHeightSnapshotResource(curve);
                    }
                }
            }
            // Slack entries beyond the row count are set to the sentinel so a shrunk column cannot
            // yield old heights.
            if (columnHeights != null && columnHeights.Length > rowCount)
            {
                Array.Fill(columnHeights, double.NegativeInfinity, rowCount, columnHeights.Length - rowCount);
            }
        }
        // Clears columns that existed in the previous snapshot but not in this one.
        for (int x = columnCount; x < _groundHeightSnapshotColumnCount; x++)
        {
            var columnHeights = _mapGridGroundHeightsForFrame[x];
            if (columnHeights != null)
            {
                Array.Fill(columnHeights, double.NegativeInfinity);
            }
        }

        _groundHeightSnapshotFeature = currentFeature;
        _groundHeightSnapshotRevision = currentRevision;
        _groundHeightSnapshotColumnCount = columnCount;
        _groundHeightSnapshotDirty = false;

        for (int activeIndex = 0; activeIndex < _activeCount; activeIndex++)
        {
            int bulletIndex = _activeIndices[activeIndex];
            if (bulletIndex >= 0 && _data[bulletIndex].active)
            {
                RefreshBulletGroundData(bulletIndex, ref _data[bulletIndex]);
            }
        }
    }

    /// <summary>
    /// Checks by reference so each resource's Changed event is hooked once, however many cells
    /// share it.
    /// </summary>
    private void SubscribeGroundHeightSnapshotResource(Resource resource)
    {
        for (int i = 0; i < _groundHeightSnapshotResources.Count; i++)
        {
            if (ReferenceEquals(_groundHeightSnapshotResources[i], resource))
            {
                return;
            }
        }

        resource.Changed += MarkGroundHeightSnapshotDirty;
        _groundHeightSnapshotResources.Add(resource);
    }

    /// <summary>
    /// Freed resources are skipped when detaching, but the list is cleared in every case.
    /// </summary>
    private void UnsubscribeGroundHeightSnapshotResources()
    {
        for (int i = 0; i < _groundHeightSnapshotResources.Count; i++)
        {
            var resource = _groundHeightSnapshotResources[i];
            if (GodotObject.IsInstanceValid(resource))
            {
                resource.Changed -= MarkGroundHeightSnapshotDirty;
            }
        }
        _groundHeightSnapshotResources.Clear();
    }

    private void MarkGroundHeightSnapshotDirty()
    {
        _groundHeightSnapshotDirty = true;
    }

    /// <summary>
    /// Drops the subscriptions and resets the snapshot identity; the dirty flag forces a full
    /// rebuild on the next EnsureGroundHeightSnapshotForFrame.
    /// </summary>
    private void DisposeGroundHeightSnapshot()
    {
        UnsubscribeGroundHeightSnapshotResources();
        _groundHeightSnapshotFeature = null;
        _groundHeightSnapshotRevision = 0;
        _groundHeightSnapshotColumnCount = 0;
        _groundHeightSnapshotDirty = true;
    }

    /// <summary>
    /// Succeeds only for cells inside the snapshot whose current cell entry is non-null and whose
    /// cached height is not the negative-infinity sentinel. Column 0 and row 0 are always rejected.
    /// </summary>
    private bool TryGetCachedGroundHeight(Vector2I gridPos, out double groundHeight)
    {
        groundHeight = 0;
        if (gridPos.X < 1 || gridPos.Y < 1 ||
            gridPos.X >= _groundHeightSnapshotColumnCount ||
            gridPos.X >= _mapGridGroundHeightsForFrame.Length ||
            gridPos.Y >= _mapGridRowCountsForFrame[gridPos.X])
        {
            return false;
        }
        var columnCells = _mapGridCellsForFrame[gridPos.X];
        var columnHeights = _mapGridGroundHeightsForFrame[gridPos.X];
        if (columnCells == null || columnHeights == null ||
            gridPos.Y >= columnCells.Length ||
            gridPos.Y >= columnHeights.Length ||
            columnCells[gridPos.Y] == null)
        {
            return false;
        }

        groundHeight = columnHeights[gridPos.Y];
        return groundHeight != double.NegativeInfinity;
    }

    /// <summary>
    /// Caches the height below which the bullet counts as hitting ground. Below-normal projectiles
    /// get ground minus 50 and normal ones ground minus 20; higher ones use the ground height
    /// itself. With ground 100 and NORMAL, the limit is 80. Outside the cached grid, the sentinel
    /// is stored.
    /// </summary>
    private void RefreshBulletGroundData(int index, ref BulletData bullet)
    {
        if (!TryGetCachedGroundHeight(bullet.gridPos, out double groundHeight))
        {
            _shooterGroundBlockHeights[index] = NoShooterGroundBlock;
            return;
        }
        if (bullet.useFall)
        {
            bullet.groundHeight = groundHeight;
        }

        double groundBlockHeight = groundHeight;
        if (bullet.projectileHeight < TowerDefenseEnum.CHARACTER_HEIGHT.NORMAL)
        {
            groundBlockHeight -= 50;
        }
        else if (bullet.projectileHeight == TowerDefenseEnum.CHARACTER_HEIGHT.NORMAL)
        {
            groundBlockHeight -= 20;
        }

        // Without curves, a bullet already at or above the limit (say 90 against 80) stores the
        // sentinel. With curves, the limit is always kept so later heights are compared.
        _shooterGroundBlockHeights[index] =
            !_groundHeightSnapshotContainsCurve && bullet.height >= groundBlockHeight ?
            NoShooterGroundBlock : groundBlockHeight;
    }

    /// <summary>
    /// A bullet below its cached limit gets a hit effect with no target and is despawned. A true
    /// result tells the caller the slot is gone.
    /// </summary>
    private bool CheckShooterGroundBlock(int index, ref BulletData bullet)
    {
        if (bullet.height >= _shooterGroundBlockHeights[index])
        {
            return false;
        }

        HitEffectData(index, null);
        Despawn(index);
        return true;
    }

    /// <summary>
    /// Runs the motion step across worker ranges only when there are at least
    /// ParallelMotionThreshold active bullets and nothing to interact with: no registered
    /// characters, zones or map grid. Otherwise it returns false and the serial path runs.
    /// </summary>
    private bool TryRunParallelNoInteractionMotion(double delta, ulong currentFrame)
    {
        if (_activeCount < ParallelMotionThreshold ||
            _hasRegisteredCharactersForFrame ||
            _allZones.Count > 0 ||
            _mapGridColumnCountForFrame > 0)
        {
            return false;
        }

        _parallelMotionDelta = delta;
        _parallelMotionFrame = currentFrame;
        // Cleared before any worker starts so only this frame's ranges can set it.
        System.Threading.Volatile.Write(ref _parallelMotionNeedsReconcile, 0);
        // The delegate is created once and reused, which avoids a new allocation per frame.
        _parallelMotionRangeWorker ??= ProcessParallelMotionRange;
        RunParallelRange(_activeCount, _parallelMotionRangeWorker);
        return true;
    }

    private bool ParallelMotionNeedsReconciliation =>
        System.Threading.Volatile.Read(ref _parallelMotionNeedsReconcile) != 0;

    /// <summary>
    /// Writes one result byte per bullet. Bit 1 means moved here, 2 means refresh the grid, 4 means
    /// the collision rect is out of bounds, 8 means shadow candidate, and 0 means not handled. Any
    /// result other than exactly 1 flags the frame for reconciliation, with at most one interlocked
    /// write per range.
    /// </summary>
    private void ProcessParallelMotionRange(int start, int end)
    {
        bool needsReconciliation = false;
        for (int activeIndex = start; activeIndex < end; activeIndex++)
        {
            int bulletIndex = _activeIndices[activeIndex];
            ref var bullet = ref _data[bulletIndex];
            byte result = TryProcessParallelNoInteractionMotion(ref bullet, _parallelMotionDelta, _parallelMotionFrame);
            if ((result & 1) != 0 &&
                IsAnimatedMeshShadowCandidate(ref bullet))
            {
                result |= 8;
            }
            _parallelMotionResults[bulletIndex] = result;
            needsReconciliation |= result != 1;
        }

        if (needsReconciliation)
        {
            System.Threading.Interlocked.Exchange(ref _parallelMotionNeedsReconcile, 1);
        }
    }

    /// <summary>
    /// Advances one bullet with no outside interaction. Each case that needs main-thread logic
    /// returns 0 before any field is written, leaving the bullet exactly as it was. Rotation is
    /// committed only after movement succeeds.
    /// </summary>
    private static byte TryProcessParallelNoInteractionMotion(ref BulletData b, double delta, ulong currentFrame)
    {
        if (!b.active)
        {
            return 0;
        }

        if (b.behaviorProgramId > 0)
        {
            return 0;
        }

        if ((b.catapultSkyDrop && b.catapultSkyDropPhase != CatapultSkyDropPhase.Descending)
            || b.externalControlled
            || b.absorbOpen
            || b.spawnTweenDuration > 0f && b.spawnTweenTimer < b.spawnTweenDuration
            || (b.trackOpen && b.extId >= 0)
            || (b.fireLength != -1)
            || (b.yOffsetDuration > 0f && b.yOffsetTimer < b.yOffsetDuration))
        {
            return 0;
        }

        float targetRotation = b.rotation;
        if (!b.rotateFollowVelocity && b.rotateScale != 0f)
        {
            // Spin scales with the fire direction: rotateScale 3, delta 0.5 and fireDirX -1 add
            // -1.5 radians.
            targetRotation += (float)(delta * b.rotateScale * b.fireDirX);
        }

        bool refreshesGrid = false;
        byte result;
        if (b.catapultOpen)
        {
            if (b.target != null)
            {
                return 0;
            }
            double nextCatapultTimer = b.catapultTimer + delta;
            double nextYSpeed = b.ySpeed + CatapultGravity * delta;
            // Positive ySpeed lowers z, so gravity makes the bullet fall faster. Reaching ground
            // while descending is left to the serial landing code.
            double nextZ = b.z - nextYSpeed * delta;
            if (nextZ <= b.groundHeight && nextYSpeed >= 0)
            {
                return 0;
            }

            b.catapultTimer = nextCatapultTimer;
            b.ySpeed = nextYSpeed;
            b.z = nextZ;
            b.pos += b.vel * (float)delta;
            // Catapult collision is on only while descending, within 100 units of ground, and when
            // not blocked.
            b.collisionEnabled = nextYSpeed > 0 && nextZ - b.groundHeight < 100 && !b.blocked;
            refreshesGrid = !b.lockGridY &&
                unchecked((ulong)((long)currentFrame + b.randFreshIndex) % (ulong)GridRefreshInterval) == 0;
        }
        else if (b.useGravity)
        {
            double nextYSpeed = b.ySpeed + b.gravity * b.gravityScale * delta;
            double nextZ = b.z - nextYSpeed * delta;
            if (nextZ <= b.groundHeight)
            {
                return 0;
            }

            b.ySpeed = nextYSpeed;
            b.z = nextZ;
            // Gravity bullets collide only while descending and within 60 units of ground.
            b.collisionEnabled = nextYSpeed >= 0 && nextZ - b.groundHeight < 60;
            b.pos += b.vel * (float)delta;
            refreshesGrid = !b.lockGridY &&
                unchecked((ulong)((long)currentFrame + b.randFreshIndex) % (ulong)GridRefreshInterval) == 0;
        }
        else if (b.useFall)
        {
            if (b.cell != null)
            {
                return 0;
            }
            double nextYSpeed = b.ySpeed;
            double nextZ = b.z;
            // Gravity applies only while above ground. Collision is on within 100 units.
            if (nextZ > b.groundHeight)
            {
                nextYSpeed += b.gravity * b.gravityScale * delta;
                nextZ -= nextYSpeed * delta;
            }
            if (nextZ <= b.groundHeight)
            {
                return 0;
            }

            b.ySpeed = nextYSpeed;
            b.z = nextZ;
            b.collisionEnabled = nextZ - b.groundHeight <= 100;
            b.pos += b.vel * (float)delta;
            refreshesGrid = !b.lockGridY &&
                unchecked((ulong)((long)currentFrame + b.randFreshIndex) % (ulong)GridRefreshInterval) == 0;
        }
        else if (b.trackOpen)
        {
            if (b.target != null || b.magneticTarget != null)
            {
                return 0;
            }

            // Without a target, the bullet keeps its heading at full speed. A near-zero velocity
            // falls back to the rotation angle.
            Vector2 direction = b.vel;
            if (direction.LengthSquared() <= 0.01f)
            {
                direction = new Vector2(Mathf.Cos(targetRotation), Mathf.Sin(targetRotation));
            }
            b.vel = direction.Normalized() * b.speed;
            b.pos += b.vel * (float)delta;
            int trackNoTargetInterval = b.trackNoTargetInterval;
            // Tracking bullets refresh every trackNoTargetInterval frames instead of on their
            // random phase. An interval of 0 never refreshes here.
            refreshesGrid = !b.lockGridY && trackNoTargetInterval > 0 &&
                currentFrame % (ulong)trackNoTargetInterval == 0;
        }
        else
        {
            if (b.cell != null)
            {
                return 0;
            }
            b.pos += b.vel * (float)delta;
            // Straight movers refresh every frame while they have vertical velocity, and on their
            // phase otherwise.
            refreshesGrid = !Mathf.IsZeroApprox(b.vel.Y) ||
                (!b.lockGridY &&
                    unchecked((ulong)((long)currentFrame + b.randFreshIndex) % (ulong)GridRefreshInterval) == 0);
        }

        b.rotation = targetRotation;
        result = 1;
        if (refreshesGrid)
        {
            result |= 2;
        }
        // Catapult bullets are never marked out of bounds here.
        if (!b.catapultOpen && IsCollisionRectOutOfBounds(ref b))
        {
            result |= 4;
        }
        return result;
    }
}
