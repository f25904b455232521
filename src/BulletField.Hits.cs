/*
 * Resolves what happens when a pooled bullet, stored by index in `_data`, reaches characters or
 * the ground, and builds the per-row animated mesh draw data for live bullets. A hit flows through
 * `HitCharacterData`, which applies damage, runs configured events through the shared
 * `_eventProxy`, spawns explosions, effects, splats and audio, then either lets a behavior
 * continue the bullet or despawns it. `ProcessDurabilityBlockingSweep` orders every target along
 * one swept segment and feeds them to `HitCharacterData` as penetrating hits, stopping once the
 * bullet is gone or reused. `LandData` runs the same effect chain for ground impact. `_rowBuckets`
 * maps each grid row to bullet indexes, with each bullet's `rowBucketSlot` kept in step, and the
 * mesh builders walk those buckets row by row.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;


/// <summary>
/// 子弹场（Bullet Field）：项目级高性能子弹/投射物系统（SoA 数据 + 低 GC）。
/// 
/// 该脚本是一个可直接挂场景的「子弹字段」节点：
/// 1) 子弹数据存放在结构体数组（SoA，Struct of Arrays）中，避免频繁创建/销毁对象导致的 GC。
/// 2) 子弹生命周期：Spawn -> (Update / 碰撞查询) -> Land / Hit / Clean。
/// 3) 渲染/动画保持 ID 驱动：调用方保存子弹 ID；需要外观时刷新本字段拥有的快照，不暴露帧槽。
///
/// 适用示例：
/// - 高频直线子弹：豌豆、星星等。
/// - 抛物线子弹：青柠、橘子、卷心菜等。
/// </summary>
public partial class BulletField : Node2D
{
    /// <summary>
    /// Hits every valid target crossed by one swept segment, nearest first, as penetrating hits.
    /// When `geometryPreFiltered` is set, the hit-box and line checks are skipped.
    /// `requiresGeometryCheck` adds a bounds test of the swept box against each hit rect.
    /// `requiresSegmentClip` adds the exact swept test on top of that. Processing stops early if a
    /// hit deactivates or re-flies the bullet, or if a target's durability meets the configured
    /// blocking threshold.
    /// </summary>
    private void ProcessDurabilityBlockingSweep(
        int index,
        List<TowerDefenseCharacter> characters,
        Vector2 collisionStartPosition,
        Vector2 collisionEndPosition,
        Vector2 bulletHalfSize,
        bool filterLine,
        bool geometryPreFiltered,
        bool requiresGeometryCheck,
        bool requiresSegmentClip,
        float sweptMinX,
        float sweptMaxX,
        float sweptMinY,
        float sweptMaxY)
    {
        ref BulletData bullet = ref _data[index];
        Vector2 sweepDirection = collisionEndPosition - collisionStartPosition;
        // A zero-length sweep still needs an axis to order candidates along. The code falls back
        // to the bullet's velocity direction, then to `Vector2.Left`. For example, with start
        // equal to end and velocity (3,4), the axis becomes (0.6,0.8).
        if (sweepDirection.LengthSquared() <= 0.0001f)
        {
            sweepDirection = bullet.vel.LengthSquared() > 0.0001f
                ? bullet.vel.Normalized()
                : Vector2.Left;
        }
        else
        {
            sweepDirection = sweepDirection.Normalized();
        }

        // `_durabilitySweepCandidates` is a scratch list owned by the field. It is cleared on each
        // call, so candidates from an earlier sweep never carry over.
        _durabilitySweepCandidates.Clear();
        for (int i = 0; i < characters.Count; i++)
        {
            TowerDefenseCharacter candidate = characters[i];
            if (!GodotObject.IsInstanceValid(candidate))
            {
                continue;
            }

            if (!geometryPreFiltered
                && !candidate.IsHitBoxEnabled)
            {
                continue;
            }

            if (!geometryPreFiltered
                && filterLine
                && !candidate.IsTargetableFromLine(bullet.gridY, true))
            {
                continue;
            }

            // These projectile, collection and mask checks run even when the geometry was
            // pre-filtered. A candidate whose `maskFlags` share no bit with the bullet's
            // `collisionFlags` is never hit.
            if (!candidate.targetRegistrationComponent.canProjectileCheck
                || !candidate.instance.canBeCollection
                || (bullet.collisionFlags & candidate.instance.maskFlags) == 0)
            {
                continue;
            }

            if (!CanTargetStruct(in bullet, candidate))
            {
                continue;
            }

            // When height checking is on, a bullet flying higher than the character's height
            // passes over it.
            if (bullet.checkHeight && bullet.projectileHeight > candidate.instance.height)
            {
                continue;
            }

            Rect2 hitRect = new Rect2();
            if (requiresGeometryCheck)
            {
                if (!candidate.TryGetActiveWorldHitRect(out hitRect, false))
                {
                    continue;
                }

                // The rect is normalized with min/max so that a negative size still yields correct
                // bounds. For example, Position (10,0) with Size (-4,6) gives an X range of 6 to
                // 10.
                Vector2 hitRectEnd = hitRect.Position + hitRect.Size;
                float hitMinX = Mathf.Min(hitRect.Position.X, hitRectEnd.X);
                float hitMaxX = Mathf.Max(hitRect.Position.X, hitRectEnd.X);
                float hitMinY = Mathf.Min(hitRect.Position.Y, hitRectEnd.Y);
                float hitMaxY = Mathf.Max(hitRect.Position.Y, hitRectEnd.Y);
                // This is a cheap overlap reject of the swept bounds against the hit rect, done
                // before the more exact segment test below.
                if (sweptMaxX < hitMinX || sweptMinX > hitMaxX || sweptMaxY < hitMinY || sweptMinY > hitMaxY)
                {
                    continue;
                }

                if (requiresSegmentClip
                    && !SweptCollisionIntersectsRect(
                        collisionStartPosition,
                        collisionEndPosition,
                        bulletHalfSize,
                        hitRect))
                {
                    continue;
                }
            }

            // The entry distance is the projection of the target's rect center, or of its
            // physics-frame position when no geometry was checked, onto the sweep axis. For
            // example, with start (0,0), axis (1,0) and center (50,10), the distance is 50.
            // Targets behind the start get negative distances and therefore sort first.
            Vector2 entryPoint = (requiresGeometryCheck ? hitRect.GetCenter() : candidate.GetGlobalPositionForPhysicsFrame(_collisionPhysicsFrameForUpdate));
            float entryDistance = (entryPoint - collisionStartPosition).Dot(sweepDirection);
            _durabilitySweepCandidates.Add(new DurabilitySweepCandidate(candidate, entryDistance));
        }

        // 同一次穿墙扫查按穿过线段的先后结算。Entity ID 只在距离相同的边界情况下作为稳定兜底。
        _durabilitySweepCandidates.Sort((left, right) =>
        {
            int distanceComparison = left.EntryDistance.CompareTo(right.EntryDistance);
            if (distanceComparison != 0)
            {
                return distanceComparison;
            }

            return left.Character.GetInstanceId().CompareTo(right.Character.GetInstanceId());
        });

        // The overlap scan opened here is closed in the `finally` block. If the bullet is still
        // active, the scan is ended normally. Otherwise only the penetration scratch state is
        // reset, since the bullet is already gone.
        BeginPenetrateOverlapScan(index, ref bullet, true);
        try
        {
            for (int i = 0; i < _durabilitySweepCandidates.Count; i++)
            {
                TowerDefenseCharacter candidate = _durabilitySweepCandidates[i].Character;
                if (!GodotObject.IsInstanceValid(candidate))
                {
                    continue;
                }

            // A plant stands in for its cell, so the cell's chosen target receives the hit.
            // `HitCharacterData` is called below with `resolvePlantCellTarget: false`, so this
            // redirect is done here instead.
            if (candidate is TowerDefensePlant && GodotObject.IsInstanceValid(candidate.cell))
            {
                TowerDefenseCharacter cellTarget = candidate.cell.GetTarget(
                    bullet.collisionFlags,
                    bullet.camp,
                    true,
                    bullet.catapultOpen);
                if (GodotObject.IsInstanceValid(cellTarget))
                {
                    candidate = cellTarget;
                }
            }

            if (!GodotObject.IsInstanceValid(candidate))
            {
                continue;
            }

            // The stop decision reads the target's damageable durability before this bullet's hit
            // is applied.
            bool durabilityStop = ShouldDurabilityBlockingSweepStop(
                candidate.instance.GetProjectileDamageableDurability(bullet.damageFlags),
                bullet.config.durabilityBlockingThreshold);
            // The flight revision is snapshotted before the hit. If the hit despawns the bullet,
            // or the slot starts a new flight, the remaining candidates are abandoned rather than
            // applied to a different bullet.
            int flightRevision = bullet.flightRevision;
            // `honorSourceDespawnRequest` is false here, so a source-despawn request raised during
            // this hurt does not expire the bullet through `HitCharacterData`.
            HitCharacterData(index, candidate, isPenetrate: true, resolvePlantCellTarget: false, honorSourceDespawnRequest: false);
            if (!bullet.active || bullet.flightRevision != flightRevision)
            {
                return;
            }

            if (durabilityStop)
            {
                Despawn(index);
                return;
            }
            }
        }
        finally
        {
            if (bullet.active)
            {
                EndPenetrateOverlapScan(index, ref bullet, true);
            }
            else
            {
                ClearCurrentPenetrationTargets();
                _penetratingTargetIdsToRemove.Clear();
                _penetrationRememberedSetEmptyAtScanStart = false;
            }
        }
    }
    /// <summary>
    /// Returns true only when this bullet's stored metadata is a Godot `Dictionary` whose entry for
    /// `key` reads as true. Missing metadata, a non-dictionary value or a missing key all give
    /// false.
    /// </summary>
    internal bool HasBulletMetadataFlag(int index, string key)
    {
        if (_eventMetadataByIndex.TryGetValue(index, out Variant metadata)
            && metadata.VariantType == Variant.Type.Dictionary)
        {
            return metadata.AsGodotDictionary().GetValueOrDefault(key, false).AsBool();
        }
        return false;
    }

    /// <summary>
    /// Stores the event payload per bullet index. Nil metadata and a null projectile array leave
    /// any existing entry for the index untouched; they neither overwrite it nor remove it.
    /// </summary>
    private void SetBulletEventPayload(
        int index,
        Variant metaData,
        BulletFieldStoredProjectile[] eventProjectiles)
    {
        if (metaData.VariantType != Variant.Type.Nil)
        {
            _eventMetadataByIndex[index] = metaData;
        }
        if (eventProjectiles != null)
        {
            _eventProjectilesByIndex[index] = eventProjectiles;
        }
    }


    /// <summary>
    /// Copies one bullet's state into the single shared `_eventProxy` that every configured event
    /// receives. Because the proxy is shared across bullets, callers fill it immediately before
    /// each batch of `ExecuteProject` calls. Both `height` and `z` take `b.z`.
    /// </summary>
    private void FillEventProxy(int index, ref BulletData b)
    {
        _eventProxy.GlobalPosition = b.pos;
        _eventProxy.collisionFlags = b.collisionFlags;
        _eventProxy.camp = b.camp;
        _eventProxy.height = b.z;

        _eventProxy.velocity = b.vel;
        _eventProxy.speed = b.speed;

        _eventProxy.gridPos = b.gridPos;

        _eventProxy.damage = b.damage;
        _eventProxy.damageFlags = b.damageFlags;
        _eventProxy.fireCharacter = b.fireCharacter;
        _eventProxy.Attribution = b.attribution;

        _eventProxy.checkAll = b.checkAll;
        _eventProxy.useFall = b.useFall;
        _eventProxy.useGravity = b.useGravity;

        _eventProxy.z = b.z;
        _eventProxy.ySpeed = b.ySpeed;

        _eventProxy.catapultOpen = b.catapultOpen;

        _eventProxy.isGround = b.isGround;
        _eventProxy.config = b.config;
        // Metadata falls back to a default `Variant`, and stored projectiles fall back to null,
        // when nothing was stored for this index.
        _eventProxy.metaData = _eventMetadataByIndex.TryGetValue(index, out var metadata)
            ? metadata
            : default;
        _eventProxy.eventProjectiles = _eventProjectilesByIndex.TryGetValue(
            index,
            out BulletFieldStoredProjectile[] protocol)
            ? protocol
            : null;

        _eventProxy.fireMethodFlags = b.fireMethodFlags;
        _eventProxy.target = b.target;
        _eventProxy.penetrateNum = b.penetrateNum;

        _eventProxy.fireDirX = (int)b.fireDirX;
        _eventProxy.projectileHeight = b.projectileHeight;

        _eventProxy.hitOver = b.hitOver;
        _eventProxy.blocked = b.blocked;
    }


    /// <summary>
    /// Applies one hit of bullet `index` on `tdChar`. The steps run in this order: resolve a
    /// plant's cell target; de-duplicate tracking hits; take the visual-only path for
    /// gameplay-suppressed bullets; register penetration; handle same-camp zombies; count down
    /// penetration; hurt the target; apply the vehicle stop; dispatch behaviors and events; create
    /// the range explosion and effects. Finally, it either continues the bullet or despawns it.
    /// </summary>
    private void HitCharacterData(
        int index,
        TowerDefenseCharacter tdChar,
        bool isPenetrate,
        bool resolvePlantCellTarget = true,
        bool honorSourceDespawnRequest = true)
    {
        ref BulletData b = ref _data[index];

        // The bullet expires after a hit unless tracking or penetration below clears this.
        bool tryTrackHit = true;

        // 目标为植物格子时解析真实受击单位
        if (resolvePlantCellTarget
            && tdChar is TowerDefensePlant && !isPenetrate)
        {
            TowerDefenseCellInstance cell = tdChar.cell;
            if (GodotObject.IsInstanceValid(cell))
            {
                TowerDefenseCharacter cellTarget = cell.GetTarget(
                    b.collisionFlags,
                    b.camp,
                    true,
                    b.catapultOpen);
                if (GodotObject.IsInstanceValid(cellTarget))
                {
                    tdChar = cellTarget;
                }
            }
        }

        if (!GodotObject.IsInstanceValid(tdChar))
        {
            return;
        }

        // For tracking bullets with a hit limit above one, each character name may be hit once. A
        // repeated name returns without damage. Below the limit, the bullet survives the hit. For
        // example, with a limit of 3, hitting A and then B keeps the bullet. A third distinct
        // target, C, makes the count 3, so that hit expires it.
        if (b.trackOpen &&
            b.config?.trackHitLimit > 1)
        {
            b.trackHitNames ??= new HashSet<string>();

            string cName = GetSavedCharacterName(tdChar);
            if (!b.trackHitNames.Add(cName))
            {
                // The tracking target is cleared whenever tracking is active, both here on a
                // repeat and below on a fresh hit.
                b.target = null;
                return;
            }

            tryTrackHit = b.trackHitNames.Count >= b.config.trackHitLimit;

            b.target = null;
        }

        // Gameplay-suppressed bullets only show the hit effect. They deal no damage and run no
        // events. They despawn under the same tracking rule.
        if (b.suppressGameplay)
        {
            HitEffectData(index, tdChar);
            if (tryTrackHit)
            {
                Despawn(index);
            }
            return;
        }

        // When penetration registration rejects this target, the hit has no effect at all.
        if (!TryRegisterPenetrateHit(index, ref b, tdChar, isPenetrate))
        {
            return;
        }

        // 命中同阵营僵尸时只执行目标事件，然后清理子弹。
        if ((b.config?.hitSameCampZombie ?? false)
            && tdChar is TowerDefenseZombie
            && tdChar.camp == b.camp)
        {
            // The proxy is filled only when at least one event will read it. The bullet is then
            // despawned unconditionally.
            int hitTargetEventCount = b.config.hitTargetEventList.Count;
            if (hitTargetEventCount > 0)
            {
                FillEventProxy(index, ref b);
            }
            for (int i = 0; i < hitTargetEventCount; i++)
            {
                b.config.hitTargetEventList[i].ExecuteProject(_eventProxy, tdChar);
            }
            Despawn(index);
            return;
        }

        // The generation token scopes a source-despawn request to this one hurt call. It is -1
        // when no request is being tracked.
        int sourceDespawnGeneration =
            isPenetrate && honorSourceDespawnRequest ? BeginSourceDespawnRequest() : -1;
        bool expireBulletAfterHit = tryTrackHit;
        // A config `penetrateNum` of -1 means the bullet never expires from penetration. Otherwise
        // the per-bullet count drops by one on each hit, and the bullet survives while it stays
        // above zero. For example, a count of 2 becomes 1 and the bullet keeps flying; the next
        // hit makes it 0 and the bullet expires. A remaining count overrides the tracking
        // decision.
        if (isPenetrate)
        {
            if (b.config?.penetrateNum == -1)
            {
                expireBulletAfterHit = false;
            }
            else
            {
                b.penetrateNum--;
                if (b.penetrateNum > 0)
                {
                    expireBulletAfterHit = false;
                }
            }
        }

        // 受伤前缓存目标变换；命中事件可能删除目标。
        bool hasTargetTransform = tdChar.TryGetCachedHitTransform(out float originX, out float scaleX);
        // The hit info is a snapshot of the bullet at impact. The source-despawn callback routes
        // to the field only for penetrating hits that honor it; all other hits get a callback that
        // ignores the request.
        ProjectileHitInfo hitInfo = new()
        {
            damage = b.damage,
            damageFlags = b.damageFlags,
            useRuntimeOverrides = true,
            fireMethodFlags = b.fireMethodFlags,
            position = b.pos,
            projectileHeight = b.projectileHeight,
            config = b.config,
            fireCharacter = b.fireCharacter,
            attribution = b.attribution,
            camp = b.camp,
            collisionFlags = b.collisionFlags,
            gridPos = b.gridPos,
            hasTargetTransform = hasTargetTransform,
            targetOriginX = originX,
            targetScaleX = scaleX,
            height = b.z,
            onSourceDespawn = isPenetrate && honorSourceDespawnRequest
                ? _requestSourceDespawnAction
                : IgnoreGuaranteedSourceDespawnAction
        };
        bool sourceDespawned = false;
        // The request scope is closed in `finally`, so it ends even if `ProjectileHurt` throws. A
        // source-despawn request raised during the hurt forces the bullet to expire.
        if (isPenetrate && honorSourceDespawnRequest)
        {
            try
            {
                tdChar.ProjectileHurt(in hitInfo, b.config, true, Vector2.Zero, false);
            }
            finally
            {
                sourceDespawned = EndSourceDespawnRequest(sourceDespawnGeneration);
            }

            if (sourceDespawned)
            {
                expireBulletAfterHit = true;
            }
        }
        else
        {
            tdChar.ProjectileHurt(in hitInfo, b.config, true, Vector2.Zero, false);
        }

        // 部分攻击方式会按目标类型提出清理请求（投石车/巨人投矛碰到载具僵尸即清理）
        if (b.config?.stopOnVehicle ?? false)
        {
            // Only zombies whose physique is `CAR` trigger this stop.
            TowerDefenseZombie zombieForVehicleCheck = tdChar as TowerDefenseZombie;
            if (zombieForVehicleCheck != null
                && zombieForVehicleCheck.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.CAR)
            {
                expireBulletAfterHit = true;
            }
        }

        DispatchBulletBehaviorHit(index, ref b, tdChar);

        // Hit-target events are skipped for bullets that reuse collision geometry, and for targets
        // whose projectile effects are blocked for these damage and fire-method flags.
        if (b.config is not null && !b.canReuseCollisionGeometry)
        {
            int hitTargetEventCount = tdChar.ProjectileEffectsBlocked(
                b.damageFlags,
                b.fireMethodFlags)
                ? 0
                : b.config.hitTargetEventList.Count;
            if (hitTargetEventCount > 0)
            {
                FillEventProxy(index, ref b);
            }

            for (int i = 0; i < hitTargetEventCount; i++)
            {
                b.config.hitTargetEventList[i].ExecuteProject(_eventProxy, tdChar);
            }
        }

        TowerDefenseProjectileConfig config = b.config;
        // Character events and range explosions run only for bullets that are not suppressed, have
        // a config, do not reuse collision geometry, and have either character events or range
        // enabled.
        if (!b.suppressGameplay && config is not null && !b.canReuseCollisionGeometry
            && (config.hitCharacterEventList.Count > 0 || config.useRange))
        {
            Vector2 tdCharPos = tdChar.GetGlobalPositionForPhysicsFrame(
                _collisionPhysicsFrameForUpdate);
            // The block runs in any of these cases: the target has no shield; the bullet lacks
            // `IGNORE_SHIELD`; it is a `DEAD` shot; or it is a `TEST` shot more than 30 units past
            // the target on the side its `Scale.X` sign points to. For example, with `Scale.X` at
            // 1 and the target at x=100, a bullet at x=131 qualifies.
            if (!tdChar.HasShield()
                || (b.damageFlags & DamageFlags.IGNORE_SHIELD) == 0
                || ((b.fireMethodFlags & FireMethodFlags.TEST) != 0
                    && (tdChar.Scale.X > 0
                        ? b.pos.X > tdCharPos.X + 30f
                        : tdChar.Scale.X < 0f
                          && b.pos.X < tdCharPos.X - 30f))
                || (b.fireMethodFlags & FireMethodFlags.DEAD) != 0)
            {
                int hitCharacterEventCount = tdChar.ProjectileEffectsBlocked(
                    b.damageFlags,
                    b.fireMethodFlags)
                    ? 0
                    : config.hitCharacterEventList.Count;
                if (hitCharacterEventCount > 0)
                {
                    FillEventProxy(index, ref b);
                }

                for (int i = 0; i < hitCharacterEventCount; i++)
                {
                    config.hitCharacterEventList[i].ExecuteProject(_eventProxy, tdChar);
                }

                if (config.useRange)
                {
                    // The explosion is centered at the target's X and at the Y of its map cell's
                    // center. The point therefore sits on the target's row line rather than at its
                    // body height.
                    Vector2I gridPos = TowerDefenseManager.Instance.GetMapGridPos(tdCharPos);
                    Vector2 tdCharPosCenter = TowerDefenseManager.Instance.GetMapCellPosCenter(gridPos);
                    tdCharPosCenter = new Vector2(tdCharPos.X, tdCharPosCenter.Y);
                    TowerDefenseExplode.CreateProjectileExplodeSingleExclude(
                        tdCharPosCenter, b.config, tdChar, b.camp,
                        b.useFall && config.UsesExplosionDamage, b.damage, b.damageFlags,
                        b.fireMethodFlags, b.collisionFlags, b.attribution,
                        b.fireCharacter);
                }
            }
        }

        // The hit effect is timed under its own profiler label. Its spike probe uses a 0.5
        // threshold argument.
        var effectSpikeProbe = TowerDefensePerfProfiler.BeginSpikeProbe();
        HitEffectData(index, tdChar);
        TowerDefensePerfProfiler.End(
            "bulletField.hit.effect",
            effectSpikeProbe.StartTicks,
            1);
        TowerDefensePerfProfiler.EndSpikeProbe(
            "bulletField.hit.effect",
            in effectSpikeProbe,
            1,
            0.5);

        // A behavior may take over after the hit and keep the bullet alive. This is not offered if
        // a source despawn was requested during the hurt.
        if (!sourceDespawned
            && TryContinueBullet(ProjectileBehaviorTrigger.Hit, index, ref b, tdChar))
        {
            return;
        }

        // Both `hitOver` and `over` are set before despawning.
        if (expireBulletAfterHit)
        {
            b.hitOver = true;
            b.over = true;
            Despawn(index);
        }
    }


    /// <summary>命中特效实例化/播放/入队；不再调用 character.ProjectileHurt。</summary>
    private void HitEffectData(int index, TowerDefenseCharacter character)
    {
        ref BulletData b = ref _data[index];

        if (b.config is null)
        {
            return;
        }
        // The per-frame effect budget is checked once. It gates both the hit effect and the splat,
        // but not the audio.
        bool canCreateEffect = CanSpawnEffectThisFrame();

        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        if (canCreateEffect && b.config.hitEffect is not null)
        {
            Vector2I effectCell = GodotObject.IsInstanceValid(character)
                ? character.gridPos
                : Vector2I.Zero;
            // The fast path spawns the effect scene directly under the character node. The
            // fallback below instantiates the scene and sorts the result by type.
            bool isSpawnedByFastPath = GodotObject.IsInstanceValid(characterNode) &&
                                        TowerDefenseManager.TryCreateEffectSceneOnceFast(
                                            b.config.hitEffect,
                                            characterNode,
                                            effectCell,
                                            b.pos,
                                            false);

            // In the fallback, particle scenes are handed to the manager. Projectile effect bases
            // get the suppress flag and skin, then `Init` with the character's ground height, or
            // with the cached ground height for the bullet's cell. When neither exists, `Init` is
            // skipped.
            if (!isSpawnedByFastPath)
            {
                Node effectNode = b.config.hitEffect.Instantiate();
                Node effectInstance;

                if (effectNode is GPUParticles2DOnece particles2DOnece)
                {
                    effectInstance = TowerDefenseManager.Instance.CreateEffectParticlesSceneOnce(particles2DOnece,
                        effectCell);
                }
                else
                {
                    effectInstance = effectNode;
                    if (effectInstance is TowerDefenseProjectileEffectBase hitEffectBase)
                    {
                        hitEffectBase.suppressDeathrattles =
                            (b.damageFlags & DamageFlags.SUPPRESS_DEATHRATTLES) != 0;
                        hitEffectBase.projectileSkinName = b.config.skinName;
                        if (GodotObject.IsInstanceValid(character))
                        {
                            hitEffectBase.Init(
                                b.gridPos,
                                b.camp,
                                b.collisionFlags,
                                character,
                                character.groundHeight);
                        }
                        else if (TryGetCachedGroundHeight(b.gridPos, out double cachedGroundHeight))
                        {
                            hitEffectBase.Init(
                                b.gridPos,
                                b.camp,
                                b.collisionFlags,
                                null,
                                cachedGroundHeight);
                        }
                    }
                }

                // Only a `Node2D` can be placed at the bullet position under the character node.
                // Any other result, and any effect created while the character node is invalid, is
                // freed.
                if (effectInstance is Node2D newHitEffect)
                {
                    newHitEffect.GlobalPosition = b.pos;
                    if (GodotObject.IsInstanceValid(characterNode))
                    {
                        characterNode.AddChild(newHitEffect);
                    }
                    else
                    {
                        effectInstance.QueueFree();
                    }
                }
                else
                {
                    effectInstance.QueueFree();
                }
            }
        }

        // Splats are created only while fewer than 100 effects exist for this physics frame.
        if (canCreateEffect && TowerDefenseManager.Instance != null
                            && TowerDefenseManager.Instance.GetEffectCountForPhysicsFrame(
                                _collisionPhysicsFrameForUpdate) < 100)
        {
            CreatSplatData(index, character);
        }
        //播放音频（默认 Normal）
        if (b.config.splatAudio != "SplatNormal" || character is not null && !character.instance.HasAnyArmor)
        {
            PlaySplatData(index);
        }
    }


    /// <summary>Splat / 溅射特效（原 TowerDefenseProjectile.CreatSplat）。</summary>
    private void CreatSplatData(int index, TowerDefenseCharacter character)
    {
        ref BulletData b = ref _data[index];
        if (b.config is null || b.config.splatScene is null)
        {
            return;
        }

        // Splat 显示在目标角色所在行；没有目标角色时回退到子弹记录的 gridPos.Y。
        int splatRow = character is not null ? character.gridPos.Y : b.gridPos.Y;
        // With `hitBody` and a valid character, the splat sits 20 units above the character's
        // physics-frame position. Otherwise it sits at the bullet's position.
        Vector2 splatGlobalPosition = b.config.hitBody &&
                                        GodotObject.IsInstanceValid(character)
            ? character.GetGlobalPositionForPhysicsFrame(
                  _collisionPhysicsFrameForUpdate) - new Vector2(0, 20)
            : b.pos;

        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        Vector2I splatCell = new Vector2I(b.gridPos.X, splatRow);

        // The fast path is told whether the config's scene type is "Sprite", compared without
        // regard to case.
        if (GodotObject.IsInstanceValid(characterNode) &&
            TowerDefenseManager.TryCreateEffectSceneOnceFast(
                b.config.splatScene,
                characterNode,
                splatCell,
                splatGlobalPosition,
                string.Equals(b.config.splatSceneType, "Sprite", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Node splatNode = b.config.splatScene.Instantiate();
        TowerDefenseEffectBase newSplat = null;

        // 分类创建（Sprite / Particles）
        if (splatNode is GPUParticles2DOnece splatParticles2D)
        {
            newSplat = TowerDefenseManager.Instance.CreateEffectParticlesSceneOnce(splatParticles2D, b.gridPos);
        }
        else if (splatNode is AdobeAnimateSprite splatAdobeAnimateSprite)
        {
            newSplat = TowerDefenseManager.Instance.CreateEffectSpriteSceneOnce(splatAdobeAnimateSprite, b.gridPos, "");
        }
        else if (splatNode is TowerDefenseEffectSpriteOnce splatAnimatedSprite2DOnece)
        {
            newSplat = splatAnimatedSprite2DOnece;
        }
        else if (splatNode is TowerDefenseEffectParticlesOnce splatParticles2DOnece)
        {
            newSplat = splatParticles2DOnece;
        }

        // 创建失败兜底清理
        if (newSplat is null)
        {
            splatNode.QueueFree();
            return;
        }

        // 若角色节点已失效，不挂载节点，清理自身
        if (!GodotObject.IsInstanceValid(characterNode))
        {
            splatNode.QueueFree();
            return;
        }

        // 挂载 + 修正坐标（y 轴使用目标角色行或格子记录）
        characterNode.AddChild(newSplat);
        // The row and position are set after `AddChild`, which makes the splat's row follow the
        // target's row as in `splatRow`.
        newSplat.gridPos = new Vector2I(newSplat.gridPos.X, splatRow);
        newSplat.GlobalPosition = splatGlobalPosition;
    }

    /// <summary>下地（原 TowerDefenseProjectile.Land）。</summary>
    private void LandData(int index)
    {
        // Recomputes the landing cell from the bullet position. With `lockGridY`, the row stays on
        // the bullet's own `gridY`. For example, a position mapping to (4,2) with `gridY` 3 gives
        // (4,3). A land behavior may deactivate the bullet, which ends the method.
        ref BulletData b = ref _data[index];

        Vector2I gridPos = TowerDefenseManager.Instance.GetMapGridPos(b.pos);
        b.gridPos = b.lockGridY ? new Vector2I(gridPos.X, b.gridY) : gridPos;
        b.cell = TowerDefenseManager.GetMapCell(b.gridPos);

        DispatchBulletBehaviorLand(index, ref b);
        if (!b.active)
        {
            return;
        }

        // Blocked bullets skip ground events, the explosion and effects, but still go through
        // continuation and despawn. Ground events and the range explosion also require a config
        // and unsuppressed gameplay.
        if (!b.blocked)
        {
            if (b.config is not null && !b.suppressGameplay)
            {
                FillEventProxy(index, ref b);
                foreach (TowerDefenseCharacterEventBase hitGroundEvent in b.config.hitGroundEventList)
                {
                    hitGroundEvent.ExecuteGroundProject(_eventProxy, b.pos, b.gridPos);
                }
            }

            if (b.config is not null && !b.suppressGameplay && b.config.useRange)
            {
                TowerDefenseExplode.CreateProjectileExplode(b.pos, b.config, null, b.camp,
                    b.useFall && b.config.UsesExplosionDamage, b.damage, b.damageFlags, b.fireMethodFlags,
                    b.collisionFlags, b.attribution, b.fireCharacter);
            }

            HitEffectData(index, null);
            PlaySplatData(index);
        }

        // A land behavior may keep the bullet in flight. Otherwise the landed terminal is emitted
        // once, before the land-over notification and the despawn.
        if (TryContinueBullet(ProjectileBehaviorTrigger.Land, index, ref b, null))
        {
            return;
        }
        TryEmitLifecycleTerminal(index, BulletLifecycleTerminalReason.Landed);

        if (!b.suppressGameplay && b.landOverSubscribed)
        {
            // The event fires before `Despawn`, while the bullet's fields still hold the landing
            // values. It fires only when a land-over subscriber was recorded and gameplay is not
            // suppressed.
            OnLandOver?.Invoke(b.pos, b.gridPos, b.spawnSourceInstanceId, b.camp, b.fireDirX);
        }

        // Landing on a water cell adds a splash before the same despawn that every landing ends
        // with.
        if (GodotObject.IsInstanceValid(b.cell) && b.cell.isWater)
        {
            CreateSplashData(index);
            Despawn(index);
        }
        else
        {
            Despawn(index);
        }
    }

    /// <summary>播放命中/落点音效。</summary>
    private void PlaySplatData(int index)
    {
        // Plays the config's splat audio as SFX. Nothing plays without a config, without an audio
        // name, or without an `AudioManager` instance.
        ref BulletData b = ref _data[index];
        if (b.config is null)
        {
            return;
        }
        string splatAudio = b.config.splatAudio;
        if (!string.IsNullOrEmpty(splatAudio) && AudioManager.Instance is not null)
        {
            AudioManager.Instance.AudioPlay(
                splatAudio,
                AudioManagerEnum.TYPE.SFX,
                0f,
                true,
                false);
        }
    }

    /// <summary>水面溅射。</summary>
    private void CreateSplashData(int index)
    {
        ref BulletData b = ref _data[index];
        // The splash is skipped when the manager is missing or more than 100 effects already
        // exist. A splash comes from the object pool under the character node, placed 20 units
        // above the bullet.
        if (TowerDefenseManager.Instance == null || TowerDefenseManager.Instance.GetEffectCount() > 100)
        {
            return;
        }

        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(characterNode))
        {
            return;
        }

        TowerDefenseEffectSpriteOnce particlesSplashNode =
            ObjectManager.PoolPop(ObjectManagerConfig.OBJECT.PARTICLES_SPLASH,
                characterNode) as TowerDefenseEffectSpriteOnce;
        if (particlesSplashNode == null)
        {
            return;
        }

        particlesSplashNode.gridPos = b.gridPos;
        particlesSplashNode.GlobalPosition = b.pos - new Vector2(0, 20);
    }


    /// <summary>
    /// Appends the bullet to its row's index list, creating the list on first use. It records the
    /// list position in `rowBucketSlot`, so removal needs no search.
    /// </summary>
    private void AddToRowBucket(int index, int gridY)
    {
        if (!_rowBuckets.TryGetValue(gridY, out var list))
        {
            list = new List<int>();
            _rowBuckets[gridY] = list;
        }
        _data[index].rowBucketSlot = list.Count;
        list.Add(index);
    }

    /// <summary>
    /// Swap-removes the bullet from its row list in constant time, at the cost of list order. For
    /// example, list [7,3,9] removing 7 at slot 0 moves 9 into slot 0 and gives [9,3], and
    /// `_data[9].rowBucketSlot` becomes 0. An emptied list is dropped from the dictionary, and the
    /// removed bullet's slot is reset to -1.
    /// </summary>
    private void RemoveFromRowBucket(int index, int gridY)
    {
        if (!_rowBuckets.TryGetValue(gridY, out var list))
        {
            GD.PushError(
                $"[BulletField:E_ROW_BUCKET_MISSING] index={index} gridY={gridY}");
            return;
        }

        int lastSlot = list.Count - 1;
        int slot = _data[index].rowBucketSlot;
        // The unsigned cast rejects negative slots and slots past the end in one comparison. A
        // slot whose entry holds another index is reported as an error and nothing is changed.
        if (lastSlot < 0 || unchecked((uint)slot > (uint)lastSlot) || list[slot] != index)
        {
            GD.PushError(
                $"[BulletField:E_ROW_BUCKET_SLOT_INVALID] index={index} gridY={gridY} " +
                $"slot={slot} count={list.Count}");
            return;
        }

        if (slot != lastSlot)
        {
            int moved = list[lastSlot];
            list[slot] = moved;
            _data[moved].rowBucketSlot = slot;
        }
        list.RemoveAt(lastSlot);
        if (list.Count == 0)
        {
            _rowBuckets.Remove(gridY);
        }
        _data[index].rowBucketSlot = -1;
    }

    /// <summary>测试：统一动画网格活跃实例数。</summary>
    public int GetAnimatedMeshActiveInstanceCountForTest()
    {
        return _animMeshCount;
    }

    /// <summary>测试：最近一帧可见实例数。</summary>
    public int GetAnimatedMeshVisibleInstanceCountForTest()
    {
        // Returns 0 when the renderer was never created or has been freed.
        if (!GodotObject.IsInstanceValid(_animRenderer))
        {
            return 0;
        }

        return _animRenderer.GetVisibleInstanceCountForTest();
    }

    /// <summary>测试：统一网格桶数量。</summary>
    public int GetAnimatedMeshBucketCountForTest()
    {
        if (!GodotObject.IsInstanceValid(_animRenderer))
        {
            return 0;
        }

        return _animRenderer.GetUnifiedBucketCountForTest();
    }

    /// <summary>
    /// Creates the renderer on the first access and adds it as a child. After that, the stored
    /// instance is returned.
    /// </summary>
    private AnimateMultiMeshRenderer AnimRenderer
    {
        get
        {
            if (!_animRendererInit)
            {
                _animRendererInit = true;
                _animRenderer = new AnimateMultiMeshRenderer();
                AddChild(_animRenderer);
            }
            return _animRenderer;
        }
    }

    /// <summary>
    /// Appends every bullet in every row as `definitionId`, without checking each bullet's render
    /// mode or definition. It only matches when all indexed bullets use that one definition, which
    /// `TryGetSingleActiveAnimatedDefinition` reports. Each row's context is sized to the row's
    /// bullet count, and the row's count is added to the bucket's `RootCount` after appending.
    /// </summary>
    private void BuildHomogeneousAnimatedMeshSequential(AnimateMultiMeshRenderer renderer, int definitionId)
    {
        foreach (KeyValuePair<int, List<int>> rowBucket in _rowBuckets)
        {
            List<int> bulletIndexes = rowBucket.Value;
            if (bulletIndexes.Count == 0
                || !renderer.TryPrepareSimpleDrawContext(
                    definitionId,
                    rowBucket.Key,
                    bulletIndexes.Count,
                    out AnimateMultiMeshRenderer.SimpleDrawContext drawContext))
            {
                continue;
            }

            int baseTexel = drawContext.Definition.simpleAnimationBaseTexel;
            // The unsigned cast rejects both negative values and values above 0x00ffffff with a
            // single comparison.
            if ((uint)baseTexel > 0x00ffffffu)
            {
                continue;
            }

            AdobeAnimateZIndexCrowdBucket renderBucket = drawContext.Bucket.RenderBucket;
            for (int i = 0; i < bulletIndexes.Count; i++)
            {
                ref BulletData bullet = ref _data[bulletIndexes[i]];
                Transform2D transform = BuildAnimatedMeshTransform(ref bullet);
                renderBucket.AppendGpuClockSimpleReserved(
                    transform,
                    baseTexel,
                    bullet.animElapsedTimer,
                    (float)bullet.animFrameRate);
            }
            drawContext.Bucket.RootCount += bulletIndexes.Count;
        }
    }

    /// <summary>
    /// Handles rows that mix definitions. Within a row, each definition's draw context is prepared
    /// the first time that definition appears and cached in arrays indexed by definition id. The
    /// roots appended per definition are counted, and each count is added to its bucket's
    /// `RootCount` once at the row's end. Airborne bullets with a config also submit a shadow.
    /// </summary>
    private void BuildAnimatedMeshSequential(AnimateMultiMeshRenderer renderer)
    {
        foreach (KeyValuePair<int, List<int>> rowBucket in _rowBuckets)
        {
            int gridY = rowBucket.Key;
            int contextToken = NextAnimatedMeshContextToken();
            int touchedDefinitionCount = 0;
            List<int> bulletIndexes = rowBucket.Value;
            for (int i = 0; i < bulletIndexes.Count; i++)
            {
                ref BulletData bullet = ref _data[bulletIndexes[i]];
                if (bullet.renderMode != BulletRenderMode.ANIMATED_MESH || bullet.animDefId < 0)
                {
                    continue;
                }

                int definitionId = bullet.animDefId;
                // A fresh token per row marks cached entries as stale without clearing the arrays.
                // For example, definition 2 cached under row token 5 is prepared again when row
                // token 6 reaches it.
                if (_animMeshDrawContextRows[definitionId] != contextToken)
                {
                    _animMeshDrawContextRows[definitionId] = contextToken;
                    _animMeshTouchedDefinitionIds[touchedDefinitionCount++] = definitionId;
                    _animMeshDrawRootCounts[definitionId] = 0;
                    renderer.TryPrepareSimpleDrawContext(
                        definitionId,
                        gridY,
                        bulletIndexes.Count,
                        out _animMeshDrawContexts[definitionId]);
                    ref AnimateMultiMeshRenderer.SimpleDrawContext cachedDraw =
                        ref _animMeshDrawContexts[definitionId];
                    // An invalid context caches a null bucket and a base texel of -1, so the rest
                    // of that row's bullets for this definition are skipped.
                    _animMeshDrawRenderBuckets[definitionId] = cachedDraw.IsValid
                        ? cachedDraw.Bucket.RenderBucket
                        : null;
                    _animMeshDrawMetadataBaseTexels[definitionId] = cachedDraw.IsValid
                        ? cachedDraw.Definition.simpleAnimationBaseTexel
                        : -1;
                }

                AdobeAnimateZIndexCrowdBucket renderBucket = _animMeshDrawRenderBuckets[definitionId];
                if (renderBucket == null)
                {
                    continue;
                }

                int baseTexel = _animMeshDrawMetadataBaseTexels[definitionId];
                if ((uint)baseTexel > 0x00ffffffu)
                {
                    continue;
                }

                Transform2D transform = BuildAnimatedMeshTransform(ref bullet);
                renderBucket.AppendGpuClockSimpleReserved(
                    transform,
                    baseTexel,
                    bullet.animElapsedTimer,
                    (float)bullet.animFrameRate);
                _animMeshDrawRootCounts[definitionId]++;

                if (bullet.z > 0 || bullet.height > 0)
                {
                    if (bullet.config != null)
                    {
                        SubmitBulletShadow(gridY, ref bullet);
                    }
                }
            }

            for (int i = 0; i < touchedDefinitionCount; i++)
            {
                int definitionId = _animMeshTouchedDefinitionIds[i];
                int batchedRoots = _animMeshDrawRootCounts[definitionId];
                if (batchedRoots > 0)
                {
                    _animMeshDrawContexts[definitionId].Bucket.RootCount += batchedRoots;
                }
            }
        }
    }

    /// <summary>
    /// Stops at the second non-empty row, so it never scans past that point.
    /// </summary>
    private bool HasMultiplePopulatedRows()
    {
        bool seenPopulatedRow = false;
        foreach (KeyValuePair<int, List<int>> rowBucket in _rowBuckets)
        {
            if (rowBucket.Value.Count == 0)
            {
                continue;
            }

            if (seenPopulatedRow)
            {
                return true;
            }
            seenPopulatedRow = true;
        }

        return false;
    }

    /// <summary>
    /// Resets the pooled build jobs, then groups animated bullets into jobs. If one definition
    /// covers every active bullet, the homogeneous path prepares the jobs and submits shadows in
    /// bulk. Otherwise each row's index list is split into contiguous segments that share a job;
    /// any non-animated bullet, invalid context or job change flushes the segment so far. Jobs are
    /// reserved at the end of both paths.
    /// </summary>
    private void PrepareAnimatedMeshBuildJobs(AnimateMultiMeshRenderer renderer)
    {
        _animMeshBuildJobLookup.Clear();
        _animMeshActiveBuildJobs.Clear();
        for (int i = 0; i < _animMeshBuildJobPool.Count; i++)
        {
            _animMeshBuildJobPool[i].Bucket = null;
            _animMeshBuildJobPool[i].Segments.Clear();
            _animMeshBuildJobPool[i].BulletCount = 0;
        }

        if (TryGetSingleActiveAnimatedDefinition(out int homogeneousDefinitionId))
        {
            PrepareHomogeneousAnimatedMeshBuildJobs(renderer, homogeneousDefinitionId);
            SubmitAnimatedMeshShadows();
            ReserveAnimatedMeshBuildJobs();
            return;
        }

        foreach (KeyValuePair<int, List<int>> rowBucket in _rowBuckets)
        {
            int gridY = rowBucket.Key;
            int contextToken = NextAnimatedMeshContextToken();
            List<int> bulletIndexes = rowBucket.Value;

            AnimatedMeshBuildJob currentJob = null;
            AnimateMultiMeshRenderer.UnifiedBucket lastLogicalBucket = null;
            AnimatedMeshBuildJob lastJob = null;
            int currentSegmentStart = 0;
            int currentSegmentCount = 0;
            for (int i = 0; i < bulletIndexes.Count; i++)
            {
                int bulletIndex = bulletIndexes[i];
                ref BulletData bullet = ref _data[bulletIndex];
                if (bullet.renderMode != BulletRenderMode.ANIMATED_MESH || bullet.animDefId < 0)
                {
                    FlushAnimatedMeshBuildSegment(
                        currentJob,
                        bulletIndexes,
                        currentSegmentStart,
                        currentSegmentCount);
                    currentJob = null;
                    currentSegmentCount = 0;
                    continue;
                }
                // The context arrays are grown to cover this definition id before any of them are
                // indexed.
                EnsureAnimatedMeshContextCapacity(bullet.animDefId + 1);
                if (_animMeshDrawContextRows[bullet.animDefId] != contextToken)
                {
                    _animMeshDrawContextRows[bullet.animDefId] = contextToken;
                    renderer.TryPrepareSimpleDrawContext(
                        bullet.animDefId,
                        gridY,
                        bulletIndexes.Count,
                        out _animMeshDrawContexts[bullet.animDefId]);
                }

                ref AnimateMultiMeshRenderer.SimpleDrawContext drawContext =
                    ref _animMeshDrawContexts[bullet.animDefId];
                if (!drawContext.IsValid)
                {
                    FlushAnimatedMeshBuildSegment(
                        currentJob,
                        bulletIndexes,
                        currentSegmentStart,
                        currentSegmentCount);
                    currentJob = null;
                    currentSegmentCount = 0;
                    continue;
                }

                AnimatedMeshBuildJob job;
                // Consecutive bullets in the same logical bucket reuse the last job, skipping the
                // lookup.
                if (ReferenceEquals(lastLogicalBucket, drawContext.Bucket))
                {
                    job = lastJob;
                }
                else
                {
                    lastLogicalBucket = drawContext.Bucket;
                    lastJob = GetOrCreateAnimatedMeshBuildJob(drawContext.Bucket);
                    job = lastJob;
                }
                // A different job ends the current segment. For example, row entries [def1, def1,
                // static, def1] in one bucket flush segments (start 0, count 2) and (start 3,
                // count 1).
                if (!ReferenceEquals(currentJob, job))
                {
                    FlushAnimatedMeshBuildSegment(
                        currentJob,
                        bulletIndexes,
                        currentSegmentStart,
                        currentSegmentCount);
                    currentJob = job;
                    currentSegmentStart = i;
                    currentSegmentCount = 0;
                }
                currentSegmentCount++;

                if (bullet.z > 0 || bullet.height > 0)
                {
                    if (bullet.config != null)
                    {
                        SubmitBulletShadow(gridY, ref bullet);
                    }
                }
            }
            // Flushes the row's trailing segment. A null job or a zero count is handed over the
            // same way as the flushes inside the loop.
            FlushAnimatedMeshBuildSegment(
                currentJob,
                bulletIndexes,
                currentSegmentStart,
                currentSegmentCount);
        }

        ReserveAnimatedMeshBuildJobs();
    }

    /// <summary>
    /// Returns true only when every active bullet is an animated mesh, at least one exists, and a
    /// single definition holds all of them. For example, 40 active bullets with counts {3:40} give
    /// true and id 3. Counts of {3:39} with 40 active already fail the first check.
    /// </summary>
    private bool TryGetSingleActiveAnimatedDefinition(out int definitionId)
    {
        definitionId = -1;
        if (_animMeshCount != _activeCount || _animMeshCount <= 0 || _animMeshDefinitionCounts.Count != 1)
        {
            return false;
        }

        foreach (KeyValuePair<int, int> only in _animMeshDefinitionCounts)
        {
            definitionId = only.Key;
            return only.Value == _animMeshCount;
        }
        return false;
    }
}
