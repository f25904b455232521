/*
 * Draws non-animated bullets through per-bucket float buffers, caches the materials and texture
 * arrays those draws use, and saves and restores the active bullets as Godot dictionaries. Each
 * static bullet's transform, tint and atlas UV rectangle are packed into its bucket's buffer. The
 * bucket grows on demand and shrinks only after staying underused for several calls. Materials are
 * cached per texture array and layer, and single-layer texture arrays per source texture RID. All
 * of these caches are dropped when the global atlas cache version changes after its first observed
 * value. Export walks the active index list into dictionaries, and import clears the field before
 * respawning each record and rebinding externally controlled bullets to their owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;

public partial class BulletField : Node2D
{
    /// <summary>
    /// Claims the next instance slot by post-incrementing Count, grows the buffer to fit, then
    /// writes 16 floats at slot × StaticBufferStride, so the stride must be at least 16 for slots
    /// not to overlap. The final position is the render position plus the rotated entry offset plus
    /// the scaled pivot shift.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void WriteStaticInstance(
        StaticBucket bucket,
        ref BulletData b,
        SpriteAtlasEntry entry
    )
    {
        int staticInstance = bucket.Count++;
        EnsureStaticBucketCapacity(bucket, bucket.Count);
        int offset = staticInstance * StaticBufferStride;
        var visualScale = entry.size * b.config.scale * GetAbsorbVisualScale(ref b);
        var bodyAngle = GetStaticRenderAngle(ref b);
        var position = GetRenderPos(ref b);
        if (entry.position != Vector2.Zero)
        {
            // The entry offset turns with the body only when the angle is motion-driven (tracking,
            // falling or following velocity); otherwise it is applied unrotated even if b.rotation
            // is non-zero. For example, entry.position (10,0) with bodyAngle π/2 adds (0,10).
            float positionAngle =
                !b.trackOpen && !b.useFall && !b.rotateFollowVelocity ? 0f : bodyAngle;
            float positionCos = Mathf.Cos(positionAngle);
            float positionSin = Mathf.Sin(positionAngle);
            position +=
                new Vector2(
                    positionCos * entry.position.X - positionSin * entry.position.Y,
                    positionSin * entry.position.X + positionCos * entry.position.Y
                );
        }

        // A non-centered sprite is pivoted from its top-left corner, so half its size is added.
        // For size (32,16) with zero offset and config.scale 2, the position moves by (32,16).
        var pivotOffset = entry.offset;
        if (!entry.centered)
        {
            pivotOffset += entry.size / 2f;
        }

        if (pivotOffset != Vector2.Zero)
        {
            // Only config.scale is applied here, not the absorb factor folded into visualScale, so
            // the pivot does not shrink with the absorb effect.
            position += pivotOffset * b.config.scale;
        }

        Transform2D transform = BuildProjectileVisualTransform(
            bodyAngle,
            b.flipX,
            b.spriteRotationCos,
            b.spriteRotationSin,
            visualScale,
            position
        );

        // The first eight floats are the two transform rows, each laid out as (basis x, basis y,
        // 0, origin). The slots written as 0 at offsets 2 and 6 keep that layout.
        bucket.Buffer[offset] = transform.X.X;
        bucket.Buffer[offset + 1] = transform.Y.X;
        bucket.Buffer[offset + 2] = 0f;
        bucket.Buffer[offset + 3] = transform.Origin.X;
        bucket.Buffer[offset + 4] = transform.X.Y;
        bucket.Buffer[offset + 5] = transform.Y.Y;
        bucket.Buffer[offset + 6] = 0f;
        bucket.Buffer[offset + 7] = transform.Origin.Y;
        // The tint is written as opaque white so the atlas colours pass through unchanged.
        bucket.Buffer[offset + 8] = 1f;
        bucket.Buffer[offset + 9] = 1f;
        bucket.Buffer[offset + 10] = 1f;
        bucket.Buffer[offset + 11] = 1f;
        // The last four floats carry the atlas UV offset and size, which select this sprite's
        // rectangle within the layer.
        bucket.Buffer[offset + 12] = entry.uvOffset.X;
        bucket.Buffer[offset + 13] = entry.uvOffset.Y;
        bucket.Buffer[offset + 14] = entry.uvSize.X;
        bucket.Buffer[offset + 15] = entry.uvSize.Y;
    }

    /// <summary>
    /// Stores the angle together with its cosine and sine, because the transform builders read only
    /// the cached pair. Assigning spriteRotation directly would leave the pair stale.
    /// </summary>
    public static void SetSpriteRotation(ref BulletData bullet, float rotation)
    {
        bullet.spriteRotation = rotation;
        // A near-zero angle is snapped to exactly cos 1 and sin 0, so an unrotated sprite keeps an
        // exact identity basis.
        if (Mathf.IsZeroApprox(rotation))
        {
            bullet.spriteRotationCos = 1f;
            bullet.spriteRotationSin = 0f;
            return;
        }

        bullet.spriteRotationCos = Mathf.Cos(rotation);
        bullet.spriteRotationSin = Mathf.Sin(rotation);
    }

    private static Transform2D BuildProjectileVisualTransform(
        float bodyAngle,
        bool flipX,
        float spriteCos,
        float spriteSin,
        Vector2 visualScale,
        Vector2 origin
    )
    {
        // Converts the angle to a cosine and sine once and delegates, so callers that already hold
        // a basis can use the FromBasis variant directly.
        float bodyCos = Mathf.Cos(bodyAngle);
        float bodySin = Mathf.Sin(bodyAngle);
        return BuildProjectileVisualTransformFromBasis(
            bodyCos,
            bodySin,
            flipX,
            spriteCos,
            spriteSin,
            visualScale,
            origin
        );
    }

    /// <summary>
    /// Builds the basis as body rotation × horizontal mirror × sprite rotation, then scales the X
    /// and Y columns by visualScale. For example, with body 0, sprite 0 and flipX true, X is (-1,0)
    /// and Y is (0,1), a plain horizontal mirror.
    /// </summary>
    private static Transform2D BuildProjectileVisualTransformFromBasis(
        float bodyCos,
        float bodySin,
        bool flipX,
        float spriteCos,
        float spriteSin,
        Vector2 visualScale,
        Vector2 origin
    )
    {
        float mirrorX = flipX ? -1f : 1f;
        var projectileX = new Vector2(
            bodyCos * mirrorX * spriteCos - bodySin * spriteSin,
            bodySin * mirrorX * spriteCos + bodyCos * spriteSin
        );
        var projectileY = new Vector2(
            -bodyCos * mirrorX * spriteSin - bodySin * spriteCos,
            -bodySin * mirrorX * spriteSin + bodyCos * spriteCos
        );
        return new Transform2D(projectileX * visualScale.X, projectileY * visualScale.Y, origin);
    }

    /// <summary>
    /// Picks the drawing angle by priority: falling motion, then the tracking rotation, then the
    /// ballistic velocity when following velocity, then the plain velocity or the stored rotation.
    /// A falling bullet uses its velocity angle whatever rotateFollowVelocity says.
    /// </summary>
    private static float GetStaticRenderAngle(ref BulletData b)
    {
        if (b.useFall)
        {
            var fallVelocity = new Vector2(b.vel.X, (float)b.ySpeed);
            // A squared length of 0.01 corresponds to a speed of 0.1. Below that the angle is 0
            // rather than the direction of a near-zero vector.
            return fallVelocity.LengthSquared() > 0.01f ? fallVelocity.Angle() : 0f;
        }

        if (b.trackOpen)
        {
            return b.rotation;
        }

        if ((b.catapultOpen || b.useGravity) && b.rotateFollowVelocity)
        {
            // Arcing bullets combine horizontal velocity with ySpeed, so the sprite follows the
            // curve rather than only the horizontal direction.
            var projectileVelocity = new Vector2(b.vel.X, (float)b.ySpeed);
            return projectileVelocity.LengthSquared() > 0.01f
                ? projectileVelocity.Angle()
                : 0f;
        }

        // With neither flag set, this is the only case that reads vel.Angle() without ySpeed.
        return b.rotateFollowVelocity ? b.vel.Angle() : b.rotation;
    }

    private static void EnsureStaticBucketCapacity(StaticBucket bucket, int count)
    {
        // Capacity is counted in instances, not floats.
        int capacity = bucket.Buffer.Length / StaticBufferStride;
        if (count <= capacity)
        {
            return;
        }

        // Growth takes the largest of the required count, the initial capacity and double the
        // current one. An empty buffer therefore jumps to StaticInitialBucketCapacity, and a full
        // one with capacity 64 grows to 128.
        int nextCapacity = Math.Max(
            count,
            Math.Max(StaticInitialBucketCapacity, capacity * 2)
        );
        // Array.Resize keeps the existing instance data in place.
        System.Array.Resize(ref bucket.Buffer, nextCapacity * StaticBufferStride);
        // Resetting the counter stops a just-grown bucket from shrinking on the strength of
        // earlier underused calls.
        bucket.UnderusedFrames = 0;
    }

    private static void ShrinkStaticBucketIfUnderused(StaticBucket bucket)
    {
        int capacity = bucket.Buffer.Length / StaticBufferStride;
        // Buckets at or below the initial capacity, or with Count × StaticBucketShrinkRatio at
        // least the capacity, count as used. Any such call restarts the underuse streak.
        if (capacity <= StaticInitialBucketCapacity || bucket.Count * StaticBucketShrinkRatio >= capacity)
        {
            bucket.UnderusedFrames = 0;
            return;
        }

        bucket.UnderusedFrames++;
        // Shrinking waits for StaticBucketShrinkDelayFrames consecutive underused calls, so a
        // short dip in bullet count does not cause repeated reallocation.
        if (bucket.UnderusedFrames < StaticBucketShrinkDelayFrames)
        {
            return;
        }

        int required = Math.Max(
            StaticInitialBucketCapacity,
            bucket.Count
        );
        // The new capacity is the initial capacity doubled until it covers the count. With an
        // initial capacity of 64 and Count 100, this gives 128.
        int nextCapacity = StaticInitialBucketCapacity;
        while (nextCapacity < required)
        {
            nextCapacity *= 2;
        }

        // The buffer is resized only when this is actually smaller. The counter is cleared either
        // way, so the next shrink needs a fresh streak.
        if (nextCapacity < capacity)
        {
            System.Array.Resize(ref bucket.Buffer, nextCapacity * StaticBufferStride);
        }

        bucket.UnderusedFrames = 0;
    }

    /// <summary>
    /// Returns null for a freed texture array. Otherwise it reuses the cached material for the
    /// (array, layer) pair, and replaces the entry when the cached material has itself been freed.
    /// </summary>
    private ShaderMaterial GetOrCreateStaticMaterial(
        TextureLayered atlasTextureArray,
        int atlasLayer
    )
    {
        if (!GodotObject.IsInstanceValid(atlasTextureArray))
        {
            return null;
        }

        var key = new StaticMaterialKey(atlasTextureArray, atlasLayer);
        if (
            _staticShaderMaterials.TryGetValue(key, out ShaderMaterial material)
            && GodotObject.IsInstanceValid(material)
        )
        {
            return material;
        }

        material = new ShaderMaterial { Shader = _staticShader };
        material.SetShaderParameter("atlasTextureArray", atlasTextureArray);
        // A negative layer is sent to the shader as 0, while the key keeps the value that was
        // passed.
        material.SetShaderParameter("atlasLayer", Math.Max(0, atlasLayer));
        _staticShaderMaterials[key] = material;
        return material;
    }

    /// <summary>
    /// Wraps a plain texture in a one-layer Texture2DArray of the fixed layer size, cached by the
    /// texture's RID. Every failure returns false without caching, so the same texture is tried
    /// again on the next call.
    /// </summary>
    private bool TryGetOrCreateStaticTextureArray(
        Texture2D texture,
        out TextureLayered textureArray,
        out Vector2 textureArraySize
    )
    {
        textureArray = null;
        textureArraySize = new Vector2();
        if (!GodotObject.IsInstanceValid(texture))
        {
            return false;
        }

        Rid textureRid = texture.GetRid();
        if (!textureRid.IsValid)
        {
            return false;
        }

        // A cached array is reused only while it is still a valid object. Otherwise it is rebuilt
        // and the entry overwritten.
        if (
            _staticSingleLayerTextureArrays.TryGetValue(
                textureRid,
                out var cached
            )
            && GodotObject.IsInstanceValid(cached.Texture)
        )
        {
            textureArray = cached.Texture;
            textureArraySize = cached.Size;
            return true;
        }

        Image image = texture.GetImage();
        if (image == null || image.GetWidth() <= 0 || image.GetHeight() <= 0)
        {
            return false;
        }

        // Converting to RGBA8 gives every layer the format that BlitRect and CreateFromImages
        // expect.
        if (image.GetFormat() != Image.Format.Rgba8)
        {
            image.Convert(Image.Format.Rgba8);
        }

        Image finalImage;
        if (
            image.GetWidth() == StaticVisualTextureArrayLayerSize
            && image.GetHeight() == StaticVisualTextureArrayLayerSize
        )
        {
            finalImage = image;
        }
        else
        {
            // A source image of any other size is placed at the top-left of a transparent square
            // and cropped past the edge. A 100×40 image on a 256 layer fills only the top-left
            // 100×40.
            finalImage = Image.CreateEmpty(
                StaticVisualTextureArrayLayerSize,
                StaticVisualTextureArrayLayerSize,
                false,
                Image.Format.Rgba8
            );
            finalImage.Fill(new Color(0f, 0f, 0f, 0f));
            int copyWidth = Math.Min(image.GetWidth(), StaticVisualTextureArrayLayerSize);
            int copyHeight = Math.Min(
                image.GetHeight(),
                StaticVisualTextureArrayLayerSize
            );
            if (copyWidth > 0 && copyHeight > 0)
            {
                finalImage.BlitRect(
                    image,
                    new Rect2I(Vector2I.Zero, new Vector2I(copyWidth, copyHeight)),
                    Vector2I.Zero
                );
            }
        }

        var images = new Godot.Collections.Array<Image> { finalImage };

        var visualArray = new Texture2DArray();
        Error createError = visualArray.CreateFromImages(images);
        if (createError != Error.Ok || !visualArray.GetRid().IsValid)
        {
            return false;
        }

        // The size reported is the layer size, not the source image size, so UVs must be computed
        // against the padded square.
        var textureSize = new Vector2(
            StaticVisualTextureArrayLayerSize,
            StaticVisualTextureArrayLayerSize
        );
        _staticSingleLayerTextureArrays[textureRid] = (visualArray, textureSize);
        textureArray = visualArray;
        textureArraySize = textureSize;
        return true;
    }

    /// <summary>
    /// Compares the global atlas cache version with the last one seen and drops every static cache
    /// when it has changed.
    /// </summary>
    private void SyncAtlasCacheVersion()
    {
        int version = AdobeAnimateGlobalAtlasCache.CacheVersion;
        if (_observedAtlasCacheVersion == version)
        {
            return;
        }

        // Bullet can load before any mod source exists; the first observation
        // simply establishes a baseline instead of treating startup discovery
        // as an asset replacement.
        if (_observedAtlasCacheVersion < 0)
        {
            _observedAtlasCacheVersion = version;
            return;
        }

        // Any later version change is treated as replaced assets and clears everything built from
        // the old atlas.
        _observedAtlasCacheVersion = version;
        ClearStaticAtlasCache();
    }

    private void ClearStaticAtlasCache()
    {
        // Each active bullet's atlas entry index is reset to -1 so it resolves its entry again
        // against the rebuilt atlas. The bounds check skips any index outside _data.
        if (_data != null)
        {
            for (int activeI = 0; activeI < _activeCount; activeI++)
            {
                int index = _activeIndices[activeI];
                if (index >= 0 && index < _data.Length)
                {
                    _data[index].staticAtlasEntryIndex = -1;
                }
            }
        }

        // Buckets are released before the dictionary is cleared, because clearing the dictionary
        // alone would drop the references without releasing them.
        foreach (KeyValuePair<StaticBucketKey, StaticBucket> pair in _staticBuckets)
        {
            ReleaseStaticBucket(pair.Value);
        }

        _staticBuckets.Clear();
        _staticTouchedBucketsLastFrame.Clear();
        _staticTouchedBucketsThisFrame.Clear();
        _staticBucketKeysToRemove.Clear();

        // Release cached texture-array references before the next mod mount
        // frees its old atlas resources; stale handles must never reach a draw.
        _staticShaderMaterials.Clear();
        _staticSingleLayerTextureArrays.Clear();
        _configToAtlasIndex.Clear();
        _atlasEntries.Clear();
        _atlasTextureArray = null;
        // Marking the atlas dirty makes it rebuild after the entries and texture array have been
        // cleared.
        _atlasDirty = true;
    }

    /// <summary>
    /// Returns the existing field when one is valid. Otherwise it creates one under the character
    /// node, but only once the manager, its current control and the character node all exist; if
    /// any is missing it returns null.
    /// </summary>
    public static BulletField EnsureMountedOnCharacterNode()
    {
        if (GodotObject.IsInstanceValid(Instance))
        {
            return Instance;
        }

        if (TowerDefenseManager.Instance == null)
        {
            return null;
        }

        if (!GodotObject.IsInstanceValid(TowerDefenseManager.Instance.currentControl))
        {
            return null;
        }

        var owner = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(owner))
        {
            return null;
        }

        var bulletField = new BulletField { Name = "BulletField" };

        owner.AddChild(bulletField);
        // If adding the child has made Instance valid, that object is returned; otherwise the node
        // just created is returned.
        return GodotObject.IsInstanceValid(Instance) ? Instance : bulletField;
    }

    /// <summary>
    /// Saves bullets in the order of the active index list. Inactive, finished and absorbing
    /// bullets are left out, so the save holds only bullets that are still in flight.
    /// </summary>
    public Godot.Collections.Array<Dictionary> ExportBulletFieldSave()
    {
        var saved = new Godot.Collections.Array<Dictionary>();
        for (int activeI = 0; activeI < _activeCount; activeI++)
        {
            int index = _activeIndices[activeI];
            if (!_data[index].active || _data[index].over || _data[index].absorbOpen)
            {
                continue;
            }

            saved.Add(ExportBulletSave(index));
        }

        return saved;
    }

    /// <summary>
    /// Replaces the whole field with the saved bullets: active bullets are cleared first, so a null
    /// list leaves the field empty. A null owner is replaced with a fresh config so restore reports
    /// still have a place to go.
    /// </summary>
    public void ImportBulletFieldSave(
        Godot.Collections.Array<Dictionary> savedBullets,
        TowerDefenseLevelSaveConfigCSharp owner
    )
    {
        owner ??= new TowerDefenseLevelSaveConfigCSharp();
        ClearActiveBullets();
        if (savedBullets == null)
        {
            return;
        }

        foreach (Dictionary bulletSave in savedBullets)
        {
            // Each record is handled in its own Try call under the "Projectile" category, and
            // every skip is recorded with a count of 1.
            owner.RestoreReport.Try(
                "Projectile",
                () =>
                {
                    if (
                        bulletSave == null
                        || bulletSave.Count == 0
                        || !TryImportBulletSave(bulletSave, owner, out var bullet)
                    )
                    {
                        owner.RestoreReport.Record(
                            "Projectile",
                            $"Skipped unavailable bullet record.",
                            1
                        );
                        return;
                    }

                    // Spawn returns a negative index when no slot is free. The behaviour state and
                    // event payload are applied only after spawning, because they are keyed by the
                    // new index.
                    int index = Spawn(in bullet);
                    if (index < 0)
                    {
                        owner.RestoreReport.Record(
                            "Projectile",
                            "Bullet capacity exhausted.",
                            1
                        );
                        return;
                    }

                    ImportBulletBehaviorState(
                        index,
                        bulletSave.GetValueOrDefault("projectileBehaviorState", default(Variant))
                    );
                    BulletFieldStoredProjectile[] storedProjectiles = null;
                    if (
                        bulletSave.TryGetValue(
                            "eventProjectiles",
                            out Variant eventProjectiles
                        )
                        && eventProjectiles.VariantType == Variant.Type.Array
                    )
                    {
                        storedProjectiles = BulletFieldStoredProjectile.ImportSave(
                            eventProjectiles.AsGodotArray()
                        );
                    }

                    SetBulletEventPayload(
                        index,
                        bulletSave.GetValueOrDefault("eventMetadata", default(Variant)),
                        storedProjectiles
                    );
                    // An externally controlled bullet is handed back to its firing character with
                    // the saved order, which defaults to -1. If the owner declines it, the bullet
                    // is despawned, so no bullet is left without an owner.
                    if (
                        bulletSave
                            .GetValueOrDefault("externalControlled", (Variant)false)
                            .AsBool()
                        && bullet.fireCharacter is IBulletFieldStoredProjectileOwner storedOwner
                    )
                    {
                        if (
                            !storedOwner.RestoreStoredProjectile(
                                this,
                                index,
                                bulletSave
                                    .GetValueOrDefault("storedOwnerOrder", (Variant)(-1))
                                    .AsInt32()
                            )
                        )
                        {
                            Despawn(index);
                        }
                    }
                }
            );
        }
    }

    /// <summary>
    /// Despawns from the end of the active list. The loop relies on Despawn lowering _activeCount,
    /// and the spawn marker, retirement frames and collision caches are reset afterwards.
    /// </summary>
    public void ClearActiveBullets()
    {
        while (_activeCount > 0)
        {
            Despawn(_activeIndices[_activeCount - 1]);
        }

        LastSpawnedIndex = -1;
        _gameplayRetirementFrames.Clear();

        _collisionCandidates.Clear();
        ClearCollisionCandidateCacheStorage();
    }

    /// <summary>
    /// Flattens one bullet into a dictionary of its motion, collision, tracking, catapult,
    /// lifecycle and tween state. Referenced characters are stored by saved name and instance IDs
    /// as text.
    /// </summary>
    private Dictionary ExportBulletSave(int index)
    {
        ref BulletData b = ref _data[index];
        var save = new Dictionary
        {
            ["configName"] = b.config != null ? b.config.name : "",
            ["skinName"] = b.config != null ? b.config.skinName.ToString() : "Default",
            ["projectileTexture"] = b.config?.projectileTexture?.ResourcePath ?? "",
            ["pos"] = b.pos,
            ["vel"] = b.vel,
            ["speed"] = b.speed,
            ["gridY"] = b.gridY,
            ["gridPos"] = b.gridPos,
            ["camp"] = (int)b.camp,
            ["collisionFlags"] = b.collisionFlags,
            ["projectileHeight"] = (int)b.projectileHeight,
            ["checkHeight"] = b.checkHeight,
            ["damage"] = b.damage,
            ["damageFlags"] = b.damageFlags,
            ["fireCharacterName"] = GetSavedCharacterName(b.fireCharacter),
            ["fireLength"] = b.fireLength,
            ["savePos"] = b.savePos,
            ["checkDistance"] = b.checkDistance,
            ["rectPosition"] = b.rect.Position,
            ["rectSize"] = b.rect.Size,
            ["fireDirX"] = b.fireDirX,
            ["rotateScale"] = b.rotateScale,
            ["rotateFollowVelocity"] = b.rotateFollowVelocity,
            ["rotation"] = b.rotation,
            ["spriteRotation"] = b.spriteRotation,
            ["itemLayer"] = b.itemLayer,
            ["flipX"] = b.flipX,
            ["hitBoxScale"] = b.hitBoxScale,
            ["extId"] = b.extId,
            ["trackOpen"] = b.trackOpen,
            ["randFreshIndex"] = b.randFreshIndex,
            ["z"] = b.z,
            ["ySpeed"] = b.ySpeed,
            ["groundHeight"] = b.groundHeight,
            ["height"] = b.height,
            ["useGravity"] = b.useGravity,
            ["gravityScale"] = b.gravityScale,
            ["gravity"] = b.gravity,
            ["useFall"] = b.useFall,
            ["catapultOpen"] = b.catapultOpen,
            ["lockGridY"] = b.lockGridY,
            ["catapultTimer"] = b.catapultTimer,
            ["catapultTime"] = b.catapultTime,
            ["catapultTargetPos"] = b.catapultTargetPos,
            ["catapultSkyDrop"] = b.catapultSkyDrop,
            ["catapultSkyDropPhase"] = (int)b.catapultSkyDropPhase,
            ["catapultSkyDropLaunchPos"] = b.catapultSkyDropLaunchPos,
            ["catapultSkyDropLaunchZ"] = b.catapultSkyDropLaunchZ,
            ["catapultSkyDropAscentEndZ"] = b.catapultSkyDropAscentEndZ,
            ["catapultSkyDropAscentElapsed"] = b.catapultSkyDropAscentElapsed,
            ["catapultSkyDropAscentDuration"] = b.catapultSkyDropAscentDuration,
            ["catapultSkyDropAscentHorizontalOffset"] = b.catapultSkyDropAscentHorizontalOffset,
            ["catapultSkyDropWaitRemaining"] = b.catapultSkyDropWaitRemaining,
            ["catapultSkyDropOffscreenWaitSeconds"] = b.catapultSkyDropOffscreenWaitSeconds,
            ["catapultSkyDropVisualRadius"] = b.catapultSkyDropVisualRadius,
            ["isGround"] = b.isGround,
            ["blocked"] = b.blocked,
            ["targetName"] = GetSavedCharacterName(b.target),
            ["trackHitNames"] = b.trackHitNames?.ToArray() ?? System.Array.Empty<string>(),
            ["magneticTargetName"] = GetSavedCharacterName(b.magneticTarget),
            ["trackSearchInterval"] = b.trackSearchInterval,
            ["trackNoTargetInterval"] = b.trackNoTargetInterval,
            ["penetrateNum"] = b.penetrateNum,
            ["lastHitInstanceId"] = b.lastHitInstanceId.ToString(),
            ["hitOver"] = b.hitOver,
            ["checkAll"] = b.checkAll,
            ["collisionEnabled"] = b.collisionEnabled,
            ["suppressGameplay"] = b.suppressGameplay,
            ["portalReleased"] = b.portalReleased,
            ["fireMethodFlags"] = b.fireMethodFlags,
            ["landOverSubscribed"] = b.landOverSubscribed,
            ["spawnSourceInstanceId"] = b.spawnSourceInstanceId.ToString(),
            ["lifecycleSubscribed"] = b.lifecycleSubscribed,
            ["lifecycleTerminalEmitted"] = b.lifecycleTerminalEmitted,
            ["lifecycleOwnerSequence"] = b.lifecycleOwnerSequence,
            ["lifecycleSlot"] = b.lifecycleSlot,
            ["animElapsedTimer"] =
                b.renderMode == BulletRenderMode.ANIMATED_MESH
                    ? GetAnimatedMeshFrame(ref b)
                    : b.animElapsedTimer,
            ["yOffset"] = b.yOffset,
            ["yOffsetTarget"] = b.yOffsetTarget,
            ["yOffsetTimer"] = b.yOffsetTimer,
            ["yOffsetDuration"] = b.yOffsetDuration,
            ["spawnTweenStartPos"] = b.spawnTweenStartPos,
            ["spawnTweenOffset"] = b.spawnTweenOffset,
            ["spawnTweenDuration"] = b.spawnTweenDuration,
            ["spawnTweenTimer"] = b.spawnTweenTimer,
            ["spawnTweenEase"] = (int)b.spawnTweenEase,
            ["spawnTweenTrans"] = (int)b.spawnTweenTrans,
            ["externalControlled"] = b.externalControlled
        };
        // Behaviours are deep-copied so later edits to the shared config do not change the save,
        // while behaviour IDs are copied only shallowly.
        if (b.config?.behaviors.Count > 0)
        {
            save["projectileBehaviors"] = b.config.behaviors.Duplicate(true);
        }
        if (b.config?.behaviorIds.Count > 0)
        {
            save["projectileBehaviorIds"] = b.config.behaviorIds.Duplicate(false);
        }
        // Behaviour state is written only when a behaviour program is attached, and import applies
        // it only when the key is present.
        if (b.behaviorProgramId > 0)
        {
            save["projectileBehaviorState"] = ExportBulletBehaviorState(index);
        }
        if (_eventMetadataByIndex.TryGetValue(index, out Variant eventMetadata))
        {
            save["eventMetadata"] = eventMetadata;
        }
        if (_eventProjectilesByIndex.TryGetValue(
                index,
                out BulletFieldStoredProjectile[] eventProjectiles
            ))
        {
            save["eventProjectiles"] = BulletFieldStoredProjectile.ExportSave(
                eventProjectiles
            );
        }
        if (
            b.externalControlled
            && b.fireCharacter is IBulletFieldStoredProjectileOwner storedOwner
        )
        {
            // Tower owns the runtime identity and original prepared batch
            // order. Storing both lets import rebind after the character's
            // children are recreated without appending stale entries.
            save["storedOwnerOrder"] = storedOwner.GetStoredProjectileSaveOrder(
                this,
                index
            );
            // For bullets held by a stored-projectile owner, the owner's config name replaces the
            // bullet's own.
            save["configName"] = storedOwner.StoredProjectileSaveConfigName;
        }

        // Attribution is written only when it is not empty, with each identifier formatted using
        // "D".
        var attribution = b.attribution;
        if (!attribution.IsEmpty)
        {
            save["attribution"] = new Dictionary
            {
                ["modId"] = attribution.ModId,
                ["sessionId"] = attribution.SessionId.ToString("D"),
                ["instanceKey"] = attribution.InstanceKey,
                ["instanceId"] = attribution.InstanceId.ToString("D")
            };
        }

        return save;
    }
}
