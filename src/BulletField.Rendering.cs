/*
 * Draws bullets that use the static render mode by batching them into MultiMesh buckets, and
 * re-aims a live bullet for a new flight. Each bucket is keyed by grid row, texture-array id and
 * layer. BeginStaticFrame advances a frame version and rotates the touched-key lists, and
 * WriteStaticBuckets fills a bucket for each static bullet and submits its shadow. EndStaticFrame
 * then uploads the touched buckets, hides those drawn only in the previous frame, and periodically
 * frees idle ones. Sprite registration turns a projectile config into a SpriteAtlasEntry. It
 * reuses an external texture array where one exists, and otherwise packs the sprite image into a
 * runtime Texture2DArray that is rebuilt whenever an entry is added.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Godot;
using ZLogger;

public partial class BulletField : Node2D
{
    /// <summary>
    /// Restarts an active bullet's flight in place. It folds any old height into its position,
    /// clears the fall, gravity, catapult, penetration and external-control state, and sets a new
    /// velocity. Inactive slots are left untouched.
    /// </summary>
    internal void ReFireBullet(
        int index,
        ProjectileBehaviorReFire.FlightMode flight,
        TowerDefenseCharacter target,
        float speed,
        double arcHeight)
    {
        ref var d = ref _data[index];
        if (!d.active) return;

        var isCatapult = flight == ProjectileBehaviorReFire.FlightMode.Catapult;
        var tracking = flight == ProjectileBehaviorReFire.FlightMode.Tracking;
        // True when the previous flight had vertical motion, which decides whether the old height
        // is carried over or folded away.
        var physicsWasActive = d.catapultOpen || d.useFall || d.useGravity;

        var newPos = d.pos;
        // Only a catapult re-fire from a vertical flight keeps its height, with negative z clamped
        // to 0. Every other case restarts at height 0.
        var newHeight = isCatapult && physicsWasActive ? Math.Max(0.0, d.z) : 0.0;
        // Shifts Y by the height change. A straight shot at z=30 gets newHeight 0, so pos.Y drops
        // by 30. A catapult at z=30 keeps newHeight 30, so Y is unchanged.
        if (physicsWasActive && d.z > d.groundHeight)
        {
            newPos.Y += (float)(newHeight - d.z);
        }

        // The row is recomputed after the Y shift because the shift can move the bullet into a
        // different grid row.
        var newGrid = TowerDefenseManager.Instance.GetMapGridPos(newPos);
        TeleportBullet(index, newPos, newGrid.Y);
        d.gridPos = newGrid;

        // Gives the new flight a revision number different from the previous one.
        d.flightRevision += 1;
        d.useFall = false;
        d.useGravity = false;
        d.catapultOpen = isCatapult;
        d.catapultSkyDrop = false;
        d.catapultSkyDropPhase = CatapultSkyDropPhase.None;
        d.catapultTimer = d.catapultTime = 0;
        d.trackOpen = tracking;
        d.fireMethodFlags = isCatapult
            ? 2
            : tracking
                ? 32
                : 1;
        d.target = target;
        d.magneticTarget = null;
        d.cell = null;
        d.trackHitNames = null;
        // Penetration targets are cleared before penetrateNum is reset to 0.
        ClearPenetratingTargets(index, ref d, true);
        d.penetrateNum = 0;
        d.extId = -1;
        d.externalControlled = false;
        d.spawnTweenDuration = 0;
        d.checkAll = tracking;
        d.lockGridY = true;
        // Catapult shots fly without collision. All other modes collide immediately.
        d.collisionEnabled = !isCatapult;
        d.isGround = false;
        d.blocked = false;
        d.hitOver = false;
        d.over = false;
        d.z = newHeight;
        d.height = newHeight;
        // A catapult keeps its ground height for the landing and shadow math. Other modes reset it
        // to 0.
        d.groundHeight = isCatapult ? d.groundHeight : 0;
        d.ySpeed = 0;
        d.speed = speed;

        // Aims at the target when it is still a valid instance. Otherwise the bullet flies
        // horizontally in its last facing direction.
        var dir = GodotObject.IsInstanceValid(target)
            ? (target.GetLogicalGlobalPosition() - newPos).Normalized()
            : new Vector2(d.fireDirX < 0f ? -1f : 1f, 0f);
        // A target exactly at the bullet's position normalizes to a zero vector, so the horizontal
        // fallback is used.
        if (dir.IsZeroApprox())
        {
            dir = new Vector2(d.fireDirX < 0f ? -1f : 1f, 0f);
        }

        d.vel = dir * speed;

        if (isCatapult)
        {
            d.catapultTargetPos = target.GetLogicalGlobalPosition();
            // The flight time is the rise time to arcHeight plus the fall time from newHeight +
            // arcHeight, each computed as sqrt(2h / CatapultGravity).
            d.catapultTime = Math.Sqrt(2.0 * arcHeight / CatapultGravity) +
                             Math.Sqrt(2.0 * (newHeight + arcHeight) / CatapultGravity);
            // The negative value means upward motion. For example, arcHeight 100 gives ySpeed =
            // -sqrt(400000), about -632.5.
            d.ySpeed = -Math.Sqrt(4000.0 * arcHeight);
            // Overrides dir * speed so that the horizontal travel reaches the target point exactly
            // when catapultTime elapses, which means speed plays no part in a catapult's ground
            // velocity.
            d.vel = (d.catapultTargetPos - newPos) / (float)d.catapultTime;
        }

        // Facing changes only when there is horizontal motion, so a purely vertical shot keeps its
        // previous facing.
        if (!Mathf.IsZeroApprox(d.vel.X))
            d.fireDirX = Mathf.Sign(d.vel.X);
        d.flipX = d.fireDirX < 0f;
        if (tracking)
            d.rotation = d.vel.Angle();
    }

    /// <summary>
    /// Counts visible instances across all buckets whose MultiMesh is still valid. A
    /// VisibleInstanceCount of -1, which Godot uses to mean all instances, is counted as 0 here.
    /// </summary>
    public int GetStaticVisibleInstanceCountForTest()
    {
        var total = 0;
        foreach (var bucket in _staticBuckets.Values)
        {
            if (!GodotObject.IsInstanceValid(bucket?.MultiMesh)) continue;
            total += Math.Max(0, bucket.MultiMesh.VisibleInstanceCount);
        }

        return total;
    }

    /// <summary>
    /// One-time setup of the shared quad mesh and the static shader. The flag is set first, so a
    /// second call never rebuilds them.
    /// </summary>
    private void EnsureRendererInit()
    {
        if (_rendererInitialized) return;
        _rendererInitialized = true;
        _sharedQuadMesh = new QuadMesh();
        var shaderResource = GD.Load<Shader>("res://Prefab/TowerDefense/Projectile/BulletField/MultiMeshSprite.gdshader");
        // Falls back to shader code compiled from StaticMultiMeshShaderCode when the shader
        // resource cannot be loaded.
        _staticShader = shaderResource ?? new Shader
        {
            Code = StaticMultiMeshShaderCode,
        };
        _sharedQuadMesh.Material = null;
    }

    /// <summary>
    /// Repairs static bullets whose atlas index is out of range by registering their config. A
    /// failed registration stores -1, so TryGetStaticEntry later skips that bullet instead of
    /// drawing it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PrepareStaticEntriesForTrace()
    {
        foreach (var (_, indices) in _rowBuckets)
        {
            for (var i = 0; i < indices.Count; i++)
            {
                ref var d = ref _data[indices[i]];
                if (d.renderMode != BulletRenderMode.Static) continue;
                if (d.staticAtlasEntryIndex < 0 || d.staticAtlasEntryIndex >= _atlasEntries.Count)
                {
                    d.staticAtlasEntryIndex = EnsureSpriteRegistered(d.config);
                }
            }
        }
    }

    /// <summary>
    /// Advancing the version marks every bucket as stale. The first TouchStaticBucket call in the
    /// new frame therefore resets that bucket's Count. The previous frame's touched keys are kept
    /// so HideUntouchedStaticBuckets can find buckets that dropped out.
    /// </summary>
    private void BeginStaticFrame()
    {
        _staticFrameVersion++;
        _staticTouchedBucketsLastFrame.Clear();
        for (var i = 0; i < _staticTouchedBucketsThisFrame.Count; i++)
        {
            _staticTouchedBucketsLastFrame.Add(_staticTouchedBucketsThisFrame[i]);
        }
        _staticTouchedBucketsThisFrame.Clear();
    }

    private void WriteStaticBuckets()
    {
        // Walks bullets row by row. Each one is appended to the bucket for its row and atlas page,
        // and its shadow is submitted after it.
        foreach (var (gridY, indices) in _rowBuckets)
        {
            for (var i = 0; i < indices.Count; i++)
            {
                ref var d = ref _data[indices[i]];
                // Skips bullets that are not static or whose atlas entry or texture array is
                // unusable.
                if (!TryGetStaticEntry(gridY, ref d, out var key, out var entry)) continue;
                var bucket = EnsureBucket(key, entry.atlasTextureArray, entry.atlasLayer);
                WriteStaticInstance(bucket, ref d, entry);
                // Absorbing bullets are still drawn but never get a shadow.
                if (d.absorbOpen) continue;
                // Uses the current z when the bullet is above ground, and otherwise its nominal
                // height. A bullet with neither above zero casts no shadow.
                var shadowHeight = d.z > 0 ? d.z : d.height;
                if (shadowHeight <= 0) continue;
                if (d.config == null) continue;
                SubmitBulletShadow(gridY, ref d);
            }
        }
    }

    /// <summary>
    /// The order matters. Flush uploads this frame's buckets before Hide checks LastTouchedFrame.
    /// Reclaim runs last, so freed keys are also dropped from both touched lists.
    /// </summary>
    private void EndStaticFrame()
    {
        FlushStaticBuckets();
        HideUntouchedStaticBuckets();
        ReclaimIdleStaticBuckets();
    }

    private void ReclaimIdleStaticBuckets()
    {
        // Runs at most once every StaticBucketReclaimIntervalFrames frames. A version below the
        // last maintenance frame is treated as not yet due.
        if (_staticFrameVersion < _lastStaticBucketMaintenanceFrame ||
            _staticFrameVersion - _lastStaticBucketMaintenanceFrame < StaticBucketReclaimIntervalFrames)
        {
            return;
        }

        _lastStaticBucketMaintenanceFrame = _staticFrameVersion;
        // Keys are gathered first and removed afterward, because the dictionary cannot be changed
        // while it is being enumerated.
        _staticBucketKeysToRemove.Clear();
        foreach (var (key, bucket) in _staticBuckets)
        {
            var touchedFrame = bucket.LastTouchedFrame;
            // long.MinValue marks a bucket that has no touch frame recorded, so it is never
            // reclaimed.
            if (touchedFrame == long.MinValue) continue;
            if (_staticFrameVersion < touchedFrame) continue;
            // A bucket is reclaimed after 120 untouched frames. At version 500, a bucket last
            // touched at frame 380 is removed, while one touched at 381 is kept.
            if (_staticFrameVersion - touchedFrame < 120) continue;
            _staticBucketKeysToRemove.Add(key);
        }

        for (var i = 0; i < _staticBucketKeysToRemove.Count; i++)
        {
            var key = _staticBucketKeysToRemove[i];
            if (!_staticBuckets.Remove(key, out var bucket)) continue;
            // Removing the key from both lists means neither list keeps a key whose bucket is
            // gone.
            _staticTouchedBucketsLastFrame.Remove(key);
            _staticTouchedBucketsThisFrame.Remove(key);
            ReleaseStaticBucket(bucket);
        }
        _staticBucketKeysToRemove.Clear();
    }

    /// <summary>
    /// Frees a bucket's node and MultiMesh. The MultiMesh is detached from the instance before
    /// QueueFree, then disposed, and the bucket is left empty with a zero-length buffer.
    /// </summary>
    private static void ReleaseStaticBucket(StaticBucket bucket)
    {
        if (bucket == null) return;

        if (GodotObject.IsInstanceValid(bucket.Instance))
        {
            bucket.Instance.Multimesh = null;
            bucket.Instance.QueueFree();
        }

        bucket.MultiMesh?.Dispose();
        bucket.Instance = null;
        bucket.MultiMesh = null;
        bucket.Buffer = System.Array.Empty<float>();
        bucket.Count = 0;
    }

    /// <summary>
    /// Uploads each bucket touched this frame. The instance count follows the buffer capacity,
    /// while VisibleInstanceCount limits drawing to the Count instances written this frame.
    /// </summary>
    private void FlushStaticBuckets()
    {
        for (var i = 0; i < _staticTouchedBucketsThisFrame.Count; i++)
        {
            if (!_staticBuckets.TryGetValue(_staticTouchedBucketsThisFrame[i], out var bucket)) continue;
            ShrinkStaticBucketIfUnderused(bucket);
            // The buffer holds StaticBufferStride floats per instance, so its length divided by
            // the stride is the capacity in instances.
            var desired = bucket.Buffer.Length / StaticBufferStride;
            if (bucket.MultiMesh.InstanceCount != desired)
            {
                // InstanceCount is set before Buffer so the assigned array length matches the
                // instance count the MultiMesh expects.
                bucket.MultiMesh.InstanceCount = desired;
            }
            bucket.MultiMesh.Buffer = bucket.Buffer;
            bucket.MultiMesh.VisibleInstanceCount = bucket.Count;
        }
    }

    /// <summary>
    /// Buckets drawn last frame but not touched this frame have their visible count zeroed, so
    /// their stale instances stop rendering. Buckets idle for longer were already hidden on an
    /// earlier frame.
    /// </summary>
    private void HideUntouchedStaticBuckets()
    {
        for (var i = 0; i < _staticTouchedBucketsLastFrame.Count; i++)
        {
            if (!_staticBuckets.TryGetValue(_staticTouchedBucketsLastFrame[i], out var bucket)) continue;
            if (bucket.LastTouchedFrame == _staticFrameVersion) continue;
            if (bucket.MultiMesh == null) continue;
            bucket.MultiMesh.VisibleInstanceCount = 0;
        }
    }

    /// <summary>
    /// Submits one axis-aligned shadow per airborne bullet. Its alpha and size both shrink linearly
    /// with height.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SubmitBulletShadow(int gridY, ref BulletData b)
    {
        var shadowHeight = (float)(b.z > 0 ? b.z : b.height);
        // Alpha is 1 - height/600. A height of 150 gives 0.75, and anything at 600 or above gives
        // 0, so no shadow.
        var shadowAlpha = (float)Mathf.Max(1.0 - shadowHeight / 600.0, 0.0);
        if (shadowAlpha <= 0f) return;

        if (!EnsureBulletShadowSubmission()) return;

        var colliderSize = b.config.size;
        // Scale is the texture-based factor times the config size times alpha. At height 150, the
        // shadow is therefore three quarters of its ground-level size.
        var scaleX = _bulletShadowScaleBase.X * colliderSize.X * shadowAlpha;
        var scaleY = _bulletShadowScaleBase.Y * colliderSize.Y * shadowAlpha;
        if (scaleX == 0f || scaleY == 0f) return;

        // A catapult shadow sits 20 units below pos.Y. Other bullets sit height + 40 below it. For
        // example, pos.Y 300 with height 50 and ground 0 gives y = 390. Both cases are raised by
        // groundHeight.
        var y = b.catapultOpen
            ? (float)(b.pos.Y + 20.0 - b.groundHeight)
            : (float)(b.pos.Y + b.height + 40.0 - b.groundHeight);

        _bulletShadowSubmission.SubmitAxisAligned(
            b.pos.X,
            y,
            scaleX,
            scaleY,
            BulletShadowColor);
    }

    /// <summary>
    /// Records the physics frame and clears the prepared flag, so the next shadow submission
    /// prepares a fresh submission for this frame.
    /// </summary>
    private void BeginBulletShadowFrame(long physicsFrame)
    {
        _bulletShadowPhysicsFrame = physicsFrame;
        _bulletShadowSubmissionPrepared = false;
    }

    /// <summary>
    /// Prepares the shadow submission lazily, at most once per BeginBulletShadowFrame. The flag
    /// stays set even when preparation fails, so a failed preparation is not retried within the
    /// same frame.
    /// </summary>
    private bool EnsureBulletShadowSubmission()
    {
        if (!_bulletShadowSubmissionPrepared)
        {
            _bulletShadowSubmissionPrepared = true;
            _bulletShadowTexture = TowerDefenseShadowMultiMeshRenderer.DefaultShadowTexture;
            _bulletShadowTextureSize = TowerDefenseShadowMultiMeshRenderer.DefaultShadowTextureSize;
            // The scale base is the shadow texture size divided by 65, so a 130-pixel texture
            // yields a base of 2 per unit of config size.
            _bulletShadowScaleBase = _bulletShadowTextureSize / 65f;
            _bulletShadowSubmission = TowerDefenseShadowMultiMeshRenderer.PrepareSubmission(
                this,
                _bulletShadowTexture,
                _bulletShadowPhysicsFrame);
        }

        // Shadows are submitted only when the texture exists, both of its dimensions are positive,
        // and the submission reports itself valid.
        return _bulletShadowTexture != null &&
               _bulletShadowTextureSize.X > 0f &&
               _bulletShadowTextureSize.Y > 0f &&
               _bulletShadowSubmission.IsValid;
    }

    /// <summary>
    /// Maps a config to its atlas index, caching by the config's instance id. It returns the cached
    /// index when one exists. Otherwise it inspects the scene and registers the visual, and returns
    /// -1 for a null config or any failure.
    /// </summary>
    private int EnsureSpriteRegistered(TowerDefenseProjectileConfig config)
    {
        if (config == null)
            return -1;
        var key = (long)config.GetInstanceId();
        if (_configToAtlasIndex.TryGetValue(key, out var existing))
            return existing;

        if (!TryGetStaticVisualTemplate(
            config,
            out var texture,
            out var region,
            out var offset,
            out var centered,
            out var usesAtlasAllocation,
            out var atlasAllocation,
            out _) ||
        !EnsureStaticVisualRegistered(
            config,
            texture,
            region,
            offset,
            centered,
            usesAtlasAllocation,
            atlasAllocation,
            out _))
        {
            return -1;
        }

        return _configToAtlasIndex[key];
    }

    /// <summary>
    /// Prepares the static entry for a config ahead of use and reports a reason string on failure.
    /// SyncAtlasCacheVersion is called before the scene is inspected.
    /// </summary>
    private bool TryPrepareStaticRenderTemplate(
        TowerDefenseProjectileConfig config,
        out string reason)
    {
        reason = string.Empty;
        if (config?.projectileScene == null)
        {
            reason = "projectileScene is null";
            return false;
        }

        SyncAtlasCacheVersion();

        if (!TryGetStaticVisualTemplate(
            config,
            out var texture,
            out var region,
            out var offset,
            out var centered,
            out var usesAtlasAllocation,
            out var atlasAllocation,
            out reason))
        {
            return false;
        }

        return EnsureStaticVisualRegistered(
            config,
            texture,
            region,
            offset,
            centered,
            usesAtlasAllocation,
            atlasAllocation,
            out reason);
    }

    /// <summary>
    /// Routes to atlas-allocation registration for AdobeAnimatePart visuals. Otherwise it requires
    /// a valid sprite texture and registers that.
    /// </summary>
    private bool EnsureStaticVisualRegistered(
        TowerDefenseProjectileConfig config,
        Texture2D texture,
        Rect2 region,
        Vector2 offset,
        bool centered,
        bool usesAtlasAllocation,
        AdobeAnimateExternalTextureAtlasAllocation atlasAllocation,
        out string reason)
    {
        if (usesAtlasAllocation)
        {
            return EnsureAtlasAllocationRegistered(config, atlasAllocation, offset, centered, out reason);
        }

        if (!GodotObject.IsInstanceValid(texture))
        {
            reason = "Sprite2D texture is missing";
            return false;
        }

        return EnsureSpriteRegistered(config, texture, region, offset, out reason);
    }

    /// <summary>
    /// Registers a visual that already lives in an external atlas. The entry's region starts at the
    /// origin, and its UVs are derived from the allocation's rectangle within the texture array.
    /// </summary>
    private bool EnsureAtlasAllocationRegistered(
        TowerDefenseProjectileConfig config,
        AdobeAnimateExternalTextureAtlasAllocation allocation,
        Vector2 offset,
        bool centered,
        out string reason)
    {
        reason = string.Empty;
        if (config == null ||
            allocation.Rect.Size.X <= 0f ||
            allocation.Rect.Size.Y <= 0f)
        {
            reason = "AdobeAnimatePart atlas allocation is incomplete";
            return false;
        }

        var key = (long)config.GetInstanceId();
        // A cached index that falls outside the entry list is reported as an earlier failed
        // registration rather than being retried.
        if (_configToAtlasIndex.TryGetValue(key, out var existing))
        {
            if (existing >= 0 && existing < _atlasEntries.Count)
            {
                return true;
            }

            reason = "static render template registration previously failed";
            return false;
        }

        var entry = new SpriteAtlasEntry
        {
            region = new Rect2(Vector2.Zero, allocation.Rect.Size),
            size = allocation.Rect.Size,
            position = Vector2.Zero,
            centered = centered,
            offset = offset,
            runtimePacked = false,
        };

        // Prefers the allocation's own texture array and page. If that is unusable, a plain
        // texture is wrapped as layer 0 of a compatibility array.
        if (allocation.UsesTextureArray &&
            GodotObject.IsInstanceValid(allocation.TextureArray) &&
            allocation.TextureArrayRid.IsValid &&
            allocation.TextureArraySize.X > 0f &&
            allocation.TextureArraySize.Y > 0f)
        {
            SetAtlasTextureArray(entry, allocation.TextureArray, allocation.TextureArraySize);
            entry.atlasLayer = allocation.AtlasPage;
        }
        else if (GodotObject.IsInstanceValid(allocation.Texture) &&
                 TryGetOrCreateStaticTextureArray(
                    allocation.Texture,
                    out var compatibilityTextureArray,
                    out var compatibilityTextureArraySize))
        {
            SetAtlasTextureArray(entry, compatibilityTextureArray, compatibilityTextureArraySize);
            entry.atlasLayer = 0;
        }
        else
        {
            reason = "AdobeAnimatePart atlas allocation has no usable texture array";
            return false;
        }

        // UVs are normalized by the array size. A 64x32 rect at (256,0) in a 1024x1024 array gives
        // uvOffset (0.25,0) and uvSize (0.0625,0.03125).
        entry.uvOffset = allocation.Rect.Position / entry.atlasTextureArraySize;
        entry.uvSize = allocation.Rect.Size / entry.atlasTextureArraySize;

        // The index is taken before Add, so it is the position of the new entry.
        var index = _atlasEntries.Count;
        _atlasEntries.Add(entry);

        _configToAtlasIndex[key] = index;
        return true;
    }

    /// <summary>
    /// Registers a plain sprite texture region. It reuses an external atlas placement when the
    /// global cache has one, and otherwise marks the entry for runtime packing and rebuilds the
    /// packed array.
    /// </summary>
    private bool EnsureSpriteRegistered(
        TowerDefenseProjectileConfig config,
        Texture2D texture,
        Rect2 region,
        Vector2 offset,
        out string reason)
    {
        reason = string.Empty;
        if (config == null || !GodotObject.IsInstanceValid(texture))
        {
            reason = "static render template is incomplete";
            return false;
        }

        var key = (long)config.GetInstanceId();
        if (_configToAtlasIndex.TryGetValue(key, out var existing))
        {
            if (existing >= 0 && existing < _atlasEntries.Count)
                return true;
            reason = "static render template registration previously failed";
            return false;
        }

        var regionSize = region.Size;
        if (regionSize.X <= 0f || regionSize.Y <= 0f)
        {
            reason = $"Sprite2D region size is invalid: {regionSize}";
            return false;
        }

        // Centered is always true here because TryGetStaticVisualTemplate has already folded any
        // non-centered shift into offset.
        var entry = new SpriteAtlasEntry
        {
            texture = texture,
            region = region,
            size = regionSize,
            position = Vector2.Zero,
            centered = true,
            offset = offset,
        };

        if (AdobeAnimateGlobalAtlasCache.TryGetExternalTextureAllocation(texture, region, out var externalAllocation))
        {
            if (GodotObject.IsInstanceValid(externalAllocation.TextureArray) &&
                externalAllocation.TextureArrayRid.IsValid &&
                externalAllocation.TextureArraySize.X > 0f &&
                externalAllocation.TextureArraySize.Y > 0f)
            {
                SetAtlasTextureArray(entry, externalAllocation.TextureArray, externalAllocation.TextureArraySize);
                entry.atlasLayer = externalAllocation.AtlasPage;
                entry.uvOffset = externalAllocation.Rect.Position / externalAllocation.TextureArraySize;
                entry.uvSize = externalAllocation.Rect.Size / externalAllocation.TextureArraySize;
            }
            else if (GodotObject.IsInstanceValid(externalAllocation.Texture) &&
                TryGetOrCreateStaticTextureArray(
                    externalAllocation.Texture,
                    out var compatibilityTextureArray,
                    out var compatibilityTextureArraySize))
            {
                SetAtlasTextureArray(entry, compatibilityTextureArray, compatibilityTextureArraySize);
                entry.atlasLayer = 0;
                entry.uvOffset = externalAllocation.Rect.Position / compatibilityTextureArraySize;
                entry.uvSize = externalAllocation.Rect.Size / compatibilityTextureArraySize;
            }
        }

        // No external array was found, so the image is checked for readability up front, before
        // the entry is queued for runtime packing.
        if (!GodotObject.IsInstanceValid(entry.atlasTextureArray))
        {
            Image image;
            try
            {
                image = texture.GetImage();
            }
            catch (Exception ex)
            {
                reason = $"Sprite2D texture image read failed: {ex.Message}";
                return false;
            }

            if (!GodotObject.IsInstanceValid(image) || image.IsEmpty())
            {
                reason = "Sprite2D texture has no readable image for runtime atlas packing";
                return false;
            }

            entry.runtimePacked = true;
            _atlasDirty = true;
        }

        // The entry is added before TryRebuildAtlas runs because the rebuild scans _atlasEntries
        // for runtime-packed entries. A failed rebuild removes both the entry and its mapping.
        // Removing at newIndex is correct because the new entry is the last one.
        var newIndex = _atlasEntries.Count;
        _atlasEntries.Add(entry);
        _configToAtlasIndex[key] = newIndex;

        if (entry.runtimePacked && !TryRebuildAtlas(out reason))
        {
            _configToAtlasIndex.Remove(key);
            _atlasEntries.RemoveAt(newIndex);
            return false;
        }

        // A registration that ends without a usable texture array is rolled back the same way, so
        // the map never points at an entry that cannot be drawn.
        if (!GodotObject.IsInstanceValid(entry.atlasTextureArray))
        {
            _configToAtlasIndex.Remove(key);
            _atlasEntries.RemoveAt(newIndex);
            reason = "static atlas registration completed without a Texture2DArray";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Stores the array, its instance id and its size on the entry. The id is 0 for an invalid
    /// array. Because the id is part of the bucket key, entries on the same array and layer share a
    /// bucket.
    /// </summary>
    private static void SetAtlasTextureArray(
        SpriteAtlasEntry entry,
        TextureLayered textureArray,
        Vector2 textureArraySize)
    {
        entry.atlasTextureArray = textureArray;
        entry.atlasTextureArrayId = GodotObject.IsInstanceValid(textureArray)
            ? (ulong)textureArray.GetInstanceId()
            : 0UL;
        entry.atlasTextureArraySize = textureArraySize;
    }

    /// <summary>
    /// Temporarily instantiates the projectile scene to read its visual, then frees the instance in
    /// finally on every path. An AdobeAnimatePart with an external atlas path yields an atlas
    /// allocation. Otherwise the root Sprite2D, or the first Sprite2D found among its descendants,
    /// supplies the texture, region and offset.
    /// </summary>
    private static bool TryGetStaticVisualTemplate(
        TowerDefenseProjectileConfig config,
        out Texture2D texture,
        out Rect2 region,
        out Vector2 offset,
        out bool centered,
        out bool usesAtlasAllocation,
        out AdobeAnimateExternalTextureAtlasAllocation atlasAllocation,
        out string reason)
    {
        texture = null;
        region = default;
        offset = Vector2.Zero;
        centered = true;
        usesAtlasAllocation = false;
        atlasAllocation = default;
        reason = string.Empty;

        if (config?.projectileScene == null)
        {
            reason = "projectileScene is null";
            return false;
        }

        Node2D instance = null;
        try
        {
            instance = config.projectileScene.Instantiate<Node2D>();
            if (!GodotObject.IsInstanceValid(instance))
            {
                reason = "projectile scene did not instantiate a Node2D";
                return false;
            }

            if (instance is AdobeAnimatePart adobeAnimatePart &&
                !string.IsNullOrWhiteSpace(adobeAnimatePart.externalAtlasTexturePath))
            {
                if (!AdobeAnimateGlobalAtlasCache.TryGetReplaceTextureAllocation(
                        adobeAnimatePart.externalAtlasTexturePath,
                        out atlasAllocation))
                {
                    reason = $"AdobeAnimatePart external atlas texture is unavailable: {adobeAnimatePart.externalAtlasTexturePath}";
                    return false;
                }

                region = new Rect2(Vector2.Zero, atlasAllocation.Rect.Size);
                offset = adobeAnimatePart.Position;
                centered = adobeAnimatePart.externalAtlasCentered;
                usesAtlasAllocation = true;
                return true;
            }

            var sprite = instance as Sprite2D;
            sprite ??= instance.FindChildren("*", nameof(Sprite2D), recursive: true, owned: false) is { Count: > 0 } sprites
                ? sprites[0] as Sprite2D
                : null;
            if (sprite == null)
            {
                reason = "projectile scene does not contain a Sprite2D";
                return false;
            }

            // A valid config texture overrides the sprite's texture. In that case the region is
            // the whole config texture, and the sprite's region rect is ignored.
            var useConfigTexture = GodotObject.IsInstanceValid(config.projectileTexture);
            texture = useConfigTexture ? config.projectileTexture : sprite.Texture;
            if (!GodotObject.IsInstanceValid(texture))
            {
                reason = "Sprite2D texture is missing";
                return false;
            }

            region = !useConfigTexture && sprite.RegionEnabled
                ? sprite.RegionRect
                : new Rect2(Vector2.Zero, texture.GetSize());

            // Converts a non-centered sprite to a centered offset. A 32x16 region with a zero
            // position and zero offset becomes (16,8), so every entry can be drawn centered.
            offset = sprite.Position + sprite.Offset;
            if (!sprite.Centered)
                offset += region.Size / 2f;
            centered = true;
            return true;
        }
        catch (Exception ex)
        {
            reason = $"projectile scene inspection failed: {ex.Message}";
            return false;
        }
        finally
        {
            if (GodotObject.IsInstanceValid(instance))
                instance.Free();
        }
    }

    /// <summary>
    /// Repacks every runtime-packed entry into a fresh Texture2DArray. Each entry gets one uniform
    /// grid cell sized to the largest region, placed in entry order across as many layers as
    /// needed. The UVs and layer of each entry are rewritten along the way.
    /// </summary>
    private bool TryRebuildAtlas(out string reason)
    {
        reason = string.Empty;
        // The dirty flag is cleared at the start, whether or not the rebuild succeeds.
        _atlasDirty = false;

        // 收集所有需要 runtime packing 的子纹理（仅 non-atlas / pack 路径）
        var packIndices = new List<int>();
        for (var i = 0; i < _atlasEntries.Count; i++)
        {
            var entry = _atlasEntries[i];
            if (!entry.runtimePacked) continue;
            if (!GodotObject.IsInstanceValid(entry.texture)) continue;
            packIndices.Add(i);
        }

        var packCount = packIndices.Count;
        // With nothing to pack, the call succeeds without replacing the current array.
        if (packCount == 0) return true;

        var maxCellWidth = 1;
        var maxCellHeight = 1;
        for (var i = 0; i < packCount; i++)
        {
            var regionSize = _atlasEntries[packIndices[i]].size;
            maxCellWidth = Math.Max(maxCellWidth, (int)regionSize.X);
            maxCellHeight = Math.Max(maxCellHeight, (int)regionSize.Y);
        }

        // Cells are clamped to the layer size. For example, with a 1024 layer and a largest region
        // of 100x60, there are 10 cells per row and 17 per column, giving 170 cells per layer.
        var cellWidth = Mathf.Clamp(maxCellWidth, 1, StaticVisualTextureArrayLayerSize);
        var cellHeight = Mathf.Clamp(maxCellHeight, 1, StaticVisualTextureArrayLayerSize);
        var cellsPerRow = Math.Max(1, StaticVisualTextureArrayLayerSize / cellWidth);
        var cellsPerColumn = Math.Max(1, StaticVisualTextureArrayLayerSize / cellHeight);
        var cellsPerLayer = Math.Max(1, cellsPerRow * cellsPerColumn);
        // Ceiling division, so 171 packed entries at 170 cells per layer need 2 layers.
        var layerCount = Math.Max(1, (packCount + cellsPerLayer - 1) / cellsPerLayer);
        var layerImages = new Godot.Collections.Array<Image>();
        for (var layer = 0; layer < layerCount; layer++)
        {
            var layerImage = Image.CreateEmpty(
                StaticVisualTextureArrayLayerSize,
                StaticVisualTextureArrayLayerSize,
                false,
                Image.Format.Rgba8);
            // Layers start fully transparent, so unused cell space samples as empty.
            layerImage.Fill(new Color(0f, 0f, 0f, 0f));
            layerImages.Add(layerImage);
        }

        for (var i = 0; i < packCount; i++)
        {
            var entryIndex = packIndices[i];
            var entry = _atlasEntries[entryIndex];

            // Cells are assigned by position within packIndices rather than by entry index, so
            // packed cells stay contiguous even when non-packed entries sit between them.
            var layer = i / cellsPerLayer;
            var localCell = i % cellsPerLayer;
            var column = localCell % cellsPerRow;
            var row = localCell / cellsPerRow;

            var baseX = column * cellWidth;
            var baseY = row * cellHeight;

            Image sourceImage;
            try
            {
                sourceImage = entry.texture.GetImage();
            }
            catch (Exception ex)
            {
                reason = $"static atlas source image read failed: {ex.Message}";
                return false;
            }

            if (!GodotObject.IsInstanceValid(sourceImage) || sourceImage.IsEmpty())
            {
                reason = "static atlas source image is unavailable";
                return false;
            }

            // Source images are converted to Rgba8 to match the layer images before blitting.
            if (sourceImage.GetFormat() != Image.Format.Rgba8)
                sourceImage.Convert(Image.Format.Rgba8);

            // Copies are clipped at the layer edge, so a region wider than the remaining space is
            // truncated instead of overflowing.
            var regionW = Math.Min((int)entry.size.X, StaticVisualTextureArrayLayerSize - baseX);
            var regionH = Math.Min((int)entry.size.Y, StaticVisualTextureArrayLayerSize - baseY);
            if (regionW <= 0 || regionH <= 0)
            {
                reason = $"static atlas region size is invalid: {entry.size}";
                return false;
            }

            var sourceRect = new Rect2I(
                (Vector2I)entry.region.Position,
                new Vector2I(regionW, regionH));

            layerImages[layer].BlitRect(
                sourceImage,
                sourceRect,
                new Vector2I(baseX, baseY));

            entry.uvOffset = new Vector2(
                baseX / (float)StaticVisualTextureArrayLayerSize,
                baseY / (float)StaticVisualTextureArrayLayerSize);

            // The UV size uses the same clipping as the copy, so only the pixels that were
            // actually blitted are sampled.
            entry.uvSize = new Vector2(
                Math.Min(entry.size.X, StaticVisualTextureArrayLayerSize - baseX) / StaticVisualTextureArrayLayerSize,
                Math.Min(entry.size.Y, StaticVisualTextureArrayLayerSize - baseY) / StaticVisualTextureArrayLayerSize);
            entry.atlasLayer = layer;
        }

        var textureArray = new Texture2DArray();
        var error = textureArray.CreateFromImages(layerImages);
        if (error != Error.Ok || !textureArray.GetRid().IsValid)
        {
            reason = $"Texture2DArray creation failed or produced an invalid RID: {error}";
            return false;
        }

        _atlasTextureArray = textureArray;

        var textureArraySize = new Vector2(
            StaticVisualTextureArrayLayerSize,
            StaticVisualTextureArrayLayerSize);
        // Every packed entry is pointed at the new array. Their bucket keys therefore change to
        // the new array id, and they move to new buckets.
        for (var i = 0; i < packCount; i++)
        {
            SetAtlasTextureArray(_atlasEntries[packIndices[i]], _atlasTextureArray, textureArraySize);
        }

        return true;
    }

    /// <summary>
    /// Resolves a bullet's atlas entry and bucket key. It fails for non-static bullets, a null
    /// config, an out-of-range index, or an entry whose texture array is no longer valid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryGetStaticEntry(
        int gridY,
        ref BulletData b,
        out StaticBucketKey key,
        out SpriteAtlasEntry entry)
    {
        key = default;
        entry = null;
        if (b.renderMode != BulletRenderMode.Static)
            return false;
        if (b.config == null)
            return false;

        var idx = b.staticAtlasEntryIndex;
        if (idx < 0 || idx >= _atlasEntries.Count)
            return false;

        entry = _atlasEntries[idx];
        if (!GodotObject.IsInstanceValid(entry.atlasTextureArray))
            return false;

        key = new StaticBucketKey(gridY, entry.atlasTextureArrayId, entry.atlasLayer);
        return true;
    }

    /// <summary>
    /// Returns the bucket for a key, touching it for this frame. A new MultiMeshInstance2D is
    /// created when the key is absent or its node is no longer valid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private StaticBucket EnsureBucket(StaticBucketKey key, Godot.TextureLayered atlasTextureArray, int atlasLayer)
    {
        if (_staticBuckets.TryGetValue(key, out var existing) &&
            GodotObject.IsInstanceValid(existing.Instance))
        {
            return TouchStaticBucket(key, existing);
        }

        var multiMesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform2D,
            Mesh = _sharedQuadMesh,
            UseCustomData = true,
            UseColors = true,
            InstanceCount = 0,
        };

        var instance = new MultiMeshInstance2D
        {
            Multimesh = multiMesh,
            Material = GetOrCreateStaticMaterial(atlasTextureArray, atlasLayer),
        };

        // Each grid row gets a band of 15 z-levels, with buckets at offset 9 inside it. Row 3
        // gives z 54. The result is clamped to the -4096 to 4096 range that Godot accepts for
        // z-index.
        var bucketZIndex = key.GridY * 15L + 9L;
        instance.ZIndex = (int)Math.Clamp(bucketZIndex, -4096L, 4096L);
        AddChild(instance);

        // A new bucket starts with a 1024-float buffer, a Count of zero, and this frame as its
        // touch frame. It is also recorded in this frame's touched list.
        var bucket = new StaticBucket
        {
            Instance = instance,
            MultiMesh = multiMesh,
            Buffer = new float[1024],
            LastTouchedFrame = _staticFrameVersion,
        };
        _staticBuckets[key] = bucket;
        _staticTouchedBucketsThisFrame.Add(key);
        return bucket;
    }

    /// <summary>
    /// Only the first touch in a frame resets Count and records the key. Later touches in the same
    /// frame keep appending to the existing instances.
    /// </summary>
    private StaticBucket TouchStaticBucket(StaticBucketKey key, StaticBucket bucket)
    {
        if (bucket.LastTouchedFrame != _staticFrameVersion)
        {
            bucket.Count = 0;
            bucket.LastTouchedFrame = _staticFrameVersion;
            _staticTouchedBucketsThisFrame.Add(key);
        }
        return bucket;
    }
}
