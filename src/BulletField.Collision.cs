/*
 * Finds the characters a bullet touches on each update and applies hits to them. It caches
 * registry queries per revision and keeps, per bullet, a memory of the targets a penetrating
 * bullet is still inside. ProcessCollision builds a swept check rectangle, gets candidates through
 * GetCollisionCandidatesCached or the overlap helpers, filters them, and calls HitCharacterData. A
 * change in registry.QueryRevision resets both caches, while a change in GeometryRevision alone
 * resets only the overlap cache. Scan state lives in shared fields, so BeginPenetrateOverlapScan
 * must precede TryRegisterPenetrateHit calls and EndPenetrateOverlapScan must follow them.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class BulletField : Node2D
{
    #region 内部数据结构

    /// <summary>
    /// Returns characters that may touch checkRect, tried in this order: a camp-filtered lane list
    /// from the registry, an uncached fill when no key can be formed, the most recent key, the key
    /// dictionary, and finally a new pooled entry. The returned lists belong to this class and are
    /// refilled after a revision reset or a later uncached call, so callers must not modify them or
    /// keep them across updates.
    /// </summary>
    private List<TowerDefenseCharacter> GetCollisionCandidatesCached(TowerDefenseBattleCharacterRegistry registry,
        Rect2 checkRect, int line, TowerDefenseEnum.CHARACTER_CAMP excludedCamp)
    {
        ulong currentRevision = registry.QueryRevision;
        // A new query revision means every stored list may be stale, so the lists and keys are
        // dropped before anything is looked up.
        if (_collisionCandidateCacheRevision != currentRevision)
        {
            ResetCollisionCandidateCache(currentRevision, registry.GeometryRevision);
        }

        // int.MinValue means no lane filter. A list supplied directly by the registry is returned
        // as is and is counted neither as a hit nor as a build.
        if (line != int.MinValue &&
            registry.TryGetSmallCharactersForLineListExcludingCampForFrame(line, excludedCamp, true,
                DirectCampFilteredLineCandidateThreshold, _collisionPhysicsFrameForUpdate, out var directCandidates))
        {
            return directCandidates;
        }

        // Without a key, the shared _collisionCandidates list is refilled for the exact rectangle
        // and is not stored. The next keyless call therefore overwrites it, and each such call
        // counts as a build.
        if (!TryGetCollisionCandidateQueryKey(checkRect, line, out var key))
        {
            registry.FillCharactersForWorldRectCandidatesListForFrame(checkRect, _collisionCandidates, line,
                line != int.MinValue, _collisionPhysicsFrameForUpdate);
            _collisionCandidateCacheBuildCountLastUpdate++;
            return _collisionCandidates;
        }

        // A repeat of the previous key skips the dictionary lookup.
        if (_collisionCandidateCacheHasMostRecent && key.Equals(_collisionCandidateCacheMostRecentKey))
        {
            _collisionCandidateCacheHitCountLastUpdate++;
            return _collisionCandidateCacheEntries[_collisionCandidateCacheMostRecentIndex];
        }

        if (_collisionCandidateCacheLookup.TryGetValue(key, out int existingIndex))
        {
            _collisionCandidateCacheMostRecentKey = key;
            _collisionCandidateCacheMostRecentIndex = existingIndex;
            _collisionCandidateCacheHasMostRecent = true;
            _collisionCandidateCacheHitCountLastUpdate++;
            return _collisionCandidateCacheEntries[existingIndex];
        }

        // Entry lists are pooled: the count restarts on reset while the outer list only grows when
        // the count reaches its length. For example, after a reset with three pooled lists, the
        // first new key reuses and clears list 0.
        int candidateIndex = _collisionCandidateCacheEntryCount++;
        if (candidateIndex == _collisionCandidateCacheEntries.Count)
        {
            _collisionCandidateCacheEntries.Add(new List<TowerDefenseCharacter>());
        }

        var candidates = _collisionCandidateCacheEntries[candidateIndex];
        candidates.Clear();
        // The fill spans whole grid columns MinColumn through MaxColumn horizontally, but takes
        // its vertical extent from this call's rectangle. For example, with grid begin X 100,
        // column width 80 and columns 2..3, left is 260 and right is 420.
        float cachedLeft = _collisionGridBeginForFrame.X + key.MinColumn * _collisionGridSizeForFrame.X;
        float cachedRight = _collisionGridBeginForFrame.X + (key.MaxColumn + 1) * _collisionGridSizeForFrame.X;
        var cachedRect = new Rect2(cachedLeft, checkRect.Position.Y, cachedRight - cachedLeft, checkRect.Size.Y);
        registry.FillCharactersForWorldRectCandidatesListForFrame(cachedRect, candidates, line, line != int.MinValue,
            _collisionPhysicsFrameForUpdate);
        // Dictionary.Add throws on a duplicate key; the failed lookup above guarantees the key is
        // new.
        _collisionCandidateCacheLookup.Add(key, candidateIndex);
        _collisionCandidateCacheMostRecentKey = key;
        _collisionCandidateCacheMostRecentIndex = candidateIndex;
        _collisionCandidateCacheHasMostRecent = true;
        _collisionCandidateCacheBuildCountLastUpdate++;
        return candidates;
    }

    internal int CollisionCandidateCacheBuildCountForTest => _collisionCandidateCacheBuildCountLastUpdate;
    internal int CollisionCandidateCacheHitCountForTest => _collisionCandidateCacheHitCountLastUpdate;

    /// <summary>
    /// A null config never qualifies, and a range setting or any entry in either hit event list
    /// also rules reuse out.
    /// </summary>
    private static bool CanReuseCollisionGeometry(TowerDefenseProjectileConfig config)
    {
        return config != null &&
               !config.useRange &&
               config.hitTargetEventList.Count == 0 &&
               config.hitCharacterEventList.Count == 0;
    }

    /// <summary>
    /// Returns characters whose projectile hit rects actually intersect checkRect. Results are
    /// keyed by the exact rectangle, the lane (or int.MinValue when unfiltered) and the excluded
    /// camp. Candidates come from the candidate cache, so a miss here may still be a hit there.
    /// </summary>
    private List<TowerDefenseCharacter> GetCollisionOverlapsCached(TowerDefenseBattleCharacterRegistry registry,
        Rect2 checkRect, int line, bool filterLine, TowerDefenseEnum.CHARACTER_CAMP excludedCamp)
    {
        ulong currentRevision = registry.QueryRevision;
        ulong geometryRevision = registry.GeometryRevision;
        if (_collisionCandidateCacheRevision != currentRevision)
        {
            ResetCollisionCandidateCache(currentRevision, geometryRevision);
        }
        else if (_collisionOverlapCacheGeometryRevision != geometryRevision)
        {
            ResetCollisionOverlapCache(geometryRevision);
        }

        // Folding the lane to int.MinValue when unfiltered lets unfiltered queries from different
        // lanes share one entry.
        var key = new CollisionOverlapQueryKey(checkRect, filterLine ? line : int.MinValue, excludedCamp);
        if (_collisionOverlapCacheHasMostRecent && key.Equals(_collisionOverlapCacheMostRecentKey))
        {
            _collisionOverlapCacheHitCountLastUpdate++;
            return _collisionOverlapCacheEntries[_collisionOverlapCacheMostRecentIndex];
        }

        if (_collisionOverlapCacheLookup.TryGetValue(key, out int existingIndex))
        {
            _collisionOverlapCacheMostRecentKey = key;
            _collisionOverlapCacheMostRecentIndex = existingIndex;
            _collisionOverlapCacheHasMostRecent = true;
            _collisionOverlapCacheHitCountLastUpdate++;
            return _collisionOverlapCacheEntries[existingIndex];
        }

        var candidates = filterLine
            ? GetCollisionCandidatesCached(registry, checkRect, line, excludedCamp)
            : GetCollisionCandidatesCached(registry, checkRect, int.MinValue, excludedCamp);

        // Uses the same pooling scheme as the candidate cache: the entry count indexes a reusable
        // list and the outer list grows only when needed.
        int overlapIndex = _collisionOverlapCacheEntryCount++;
        if (overlapIndex == _collisionOverlapCacheEntries.Count)
        {
            _collisionOverlapCacheEntries.Add(new List<TowerDefenseCharacter>());
        }

        var overlaps = _collisionOverlapCacheEntries[overlapIndex];
        overlaps.Clear();
        FillCollisionOverlaps(checkRect, candidates, overlaps);
        _collisionOverlapCacheLookup.Add(key, overlapIndex);
        _collisionOverlapCacheMostRecentKey = key;
        _collisionOverlapCacheMostRecentIndex = overlapIndex;
        _collisionOverlapCacheHasMostRecent = true;
        _collisionOverlapCacheBuildCountLastUpdate++;
        return overlaps;
    }

    /// <summary>
    /// Performs the same filtering as GetCollisionOverlapsCached but writes into the single
    /// _collisionOverlapScratch list. The next call overwrites that list, so the caller must finish
    /// with the result first.
    /// </summary>
    private List<TowerDefenseCharacter> GetCollisionOverlapsDirect(TowerDefenseBattleCharacterRegistry registry,
        Rect2 checkRect, int line, bool filterLine, TowerDefenseEnum.CHARACTER_CAMP excludedCamp)
    {
        var candidates = filterLine
            ? GetCollisionCandidatesCached(registry, checkRect, line, excludedCamp)
            : GetCollisionCandidatesCached(registry, checkRect, int.MinValue, excludedCamp);
        _collisionOverlapScratch.Clear();
        FillCollisionOverlaps(checkRect, candidates, _collisionOverlapScratch);
        return _collisionOverlapScratch;
    }

    /// <summary>
    /// Keeps candidates whose projectile hit rect overlaps checkRect, edges included. Negative
    /// sizes are normalised by swapping the edges. For example, a check span of 0..10 and a hit
    /// span of 10..20 still count as overlapping. Candidates without a projectile hit rect are
    /// skipped.
    /// </summary>
    private static void FillCollisionOverlaps(Rect2 checkRect, List<TowerDefenseCharacter> candidates,
        List<TowerDefenseCharacter> overlaps)
    {
        float checkLeft = checkRect.Position.X;
        float checkRight = checkLeft + checkRect.Size.X;
        if (checkRight < checkLeft)
        {
            (checkLeft, checkRight) = (checkRight, checkLeft);
        }

        float checkTop = checkRect.Position.Y;
        float checkBottom = checkTop + checkRect.Size.Y;
        if (checkBottom < checkTop)
        {
            (checkTop, checkBottom) = (checkBottom, checkTop);
        }

        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (!candidate.TryGetProjectileWorldHitRect(out var hitRect))
            {
                continue;
            }

            float hitLeft = hitRect.Position.X;
            float hitRight = hitLeft + hitRect.Size.X;
            if (hitRight < hitLeft)
            {
                (hitLeft, hitRight) = (hitRight, hitLeft);
            }

            // The horizontal test runs first, so the vertical bounds are computed only for
            // candidates that already overlap on X.
            if (hitRight < checkLeft || hitLeft > checkRight)
            {
                continue;
            }

            float hitTop = hitRect.Position.Y;
            float hitBottom = hitTop + hitRect.Size.Y;
            if (hitBottom < hitTop)
            {
                (hitTop, hitBottom) = (hitBottom, hitTop);
            }

            if (hitBottom >= checkTop && hitTop <= checkBottom)
            {
                overlaps.Add(candidate);
            }
        }
    }

    internal int CollisionOverlapCacheBuildCountForTest => _collisionOverlapCacheBuildCountLastUpdate;
    internal int CollisionOverlapCacheHitCountForTest => _collisionOverlapCacheHitCountLastUpdate;

    /// <summary>
    /// A bullet is penetrating when fireMethodFlags has bit value 4 and tracking is off. A tracking
    /// bullet never counts as penetrating, even with the bit set.
    /// </summary>
    private static bool IsPenetratingBullet(in BulletData b)
    {
        return (b.fireMethodFlags & 4) != 0 &&
               !b.trackOpen;
    }

    /// <summary>
    /// Resets the per-scan set and ordinal. It also records whether the remembered set was empty,
    /// which lets TryRegisterPenetrateHit skip duplicate searches of the memory.
    /// </summary>
    private void BeginPenetrateOverlapScan(int index, ref BulletData b, bool isPenetrate)
    {
        if (!isPenetrate) return;

        ClearCurrentPenetrationTargets();
        _penetrationScanTargetOrdinal = 0;
        _penetrationRememberedSetEmptyAtScanStart = GetRememberedPenetrationTargetCount(index, ref b) == 0;
    }

    /// <summary>
    /// Targets seen during the current scan are split across two collections; the sum is compared
    /// with the remembered count in EndPenetrateOverlapScan.
    /// </summary>
    private int CurrentPenetrationTargetCount =>
        _penetratingTargetIdsThisFrame.Count + _penetratingOverflowTargetIdsThisFrame.Count;

    private void ClearCurrentPenetrationTargets()
    {
        _penetratingTargetIdsThisFrame.Clear();
        _penetratingOverflowTargetIdsThisFrame.Clear();
    }

    private bool ContainsCurrentPenetrationTarget(ulong instanceId)
    {
        return _penetratingTargetIdsThisFrame.Contains(instanceId) ||
               _penetratingOverflowTargetIdsThisFrame.Contains(instanceId);
    }

    /// <summary>
    /// Returns false when the id was already seen in this scan, which prevents double-counting a
    /// candidate.
    /// </summary>
    private bool AddCurrentPenetrationTarget(ulong instanceId)
    {
        if (ContainsCurrentPenetrationTarget(instanceId)) return false;
        AddCurrentPenetrationTargetUnchecked(instanceId);
        return true;
    }

    private void AddCurrentPenetrationTargetUnchecked(ulong instanceId)
    {
        // The first 16 ids go into the main collection and the 17th and later go to the overflow
        // collection.
        if (_penetratingTargetIdsThisFrame.Count < 16)
        {
            _penetratingTargetIdsThisFrame.Add(instanceId);
            return;
        }

        _penetratingOverflowTargetIdsThisFrame.Add(instanceId);
    }

    /// <summary>
    /// Totals three inline tiers of up to 8 ids each plus the hash-set overflow, with a null set
    /// counting as 0. For example, 8 + 8 + 3 + 0 = 19.
    /// </summary>
    private int GetRememberedPenetrationTargetCount(int index, ref BulletData b)
    {
        return _penetrationInlineTargetCounts[index] +
               _penetrationSecondaryTargetCounts[index] +
               _penetrationTertiaryTargetCounts[index] +
               (b.penetratingTargetIds?.Count ?? 0);
    }

    internal int GetRememberedPenetrationTargetCountForTest(int index)
    {
        // The uint cast also maps negative indices above the limit, so any index outside 0..65535
        // reports 0.
        if ((uint)index >= 65536u) return 0;
        ref var b = ref _data[index];
        return GetRememberedPenetrationTargetCount(index, ref b);
    }

    /// <summary>
    /// This equals three inline tiers of 8 slots each.
    /// </summary>
    internal int PenetrationInlineTargetCapacityForTest => 24;

    /// <summary>
    /// Walks the tiers in order, subtracting each tier's count from the ordinal. For example, with
    /// 8 primary and 5 secondary ids, ordinal 10 returns secondary slot 2. Hash-set entries have no
    /// ordinal, so any position past the tiers yields false and id 0.
    /// </summary>
    private bool TryGetRememberedPenetrationTargetAt(int index, int ordinal, out ulong instanceId)
    {
        int primaryCount = _penetrationInlineTargetCounts[index];
        if ((uint)ordinal < (uint)primaryCount)
        {
            instanceId = _penetrationInlineTargetIds[index * 8 + ordinal];
            return true;
        }

        ordinal -= primaryCount;
        int secondaryCount = _penetrationSecondaryTargetCounts[index];
        if ((uint)ordinal < (uint)secondaryCount)
        {
            instanceId = _penetrationSecondaryTargetIds[index * 8 + ordinal];
            return true;
        }

        ordinal -= secondaryCount;
        int tertiaryCount = _penetrationTertiaryTargetCounts[index];
        if ((uint)ordinal < (uint)tertiaryCount)
        {
            instanceId = _penetrationTertiaryTargetIds[index * 8 + ordinal];
            return true;
        }

        instanceId = 0;
        return false;
    }

    /// <summary>
    /// Searches linearly through the three tiers of 8 slots belonging to this bullet index, then
    /// checks the overflow set; a null set yields false.
    /// </summary>
    internal bool ContainsRememberedPenetrationTarget(int index, ref BulletData b, ulong instanceId)
    {
        int primaryOffset = index * 8;
        int primaryCount = _penetrationInlineTargetCounts[index];
        for (int i = 0; i < primaryCount; i++)
        {
            if (_penetrationInlineTargetIds[primaryOffset + i] == instanceId) return true;
        }

        int secondaryOffset = index * 8;
        int secondaryCount = _penetrationSecondaryTargetCounts[index];
        for (int i = 0; i < secondaryCount; i++)
        {
            if (_penetrationSecondaryTargetIds[secondaryOffset + i] == instanceId) return true;
        }

        int tertiaryOffset = index * 8;
        int tertiaryCount = _penetrationTertiaryTargetCounts[index];
        for (int i = 0; i < tertiaryCount; i++)
        {
            if (_penetrationTertiaryTargetIds[tertiaryOffset + i] == instanceId) return true;
        }

        return b.penetratingTargetIds?.Contains(instanceId) == true;
    }

    /// <summary>
    /// Returns false when the id is already remembered; otherwise it stores the id in the first
    /// tier with room.
    /// </summary>
    private bool AddRememberedPenetrationTarget(int index, ref BulletData b, ulong instanceId)
    {
        if (ContainsRememberedPenetrationTarget(index, ref b, instanceId)) return false;
        return AddRememberedPenetrationTargetUnchecked(index, ref b, instanceId);
    }

    /// <summary>
    /// Each tier holds 8 ids at offset index * 8 in its own array, with a byte count per bullet.
    /// Because RemoveExitedPenetrationTargets compacts each tier separately, a new id may land in
    /// an earlier tier than older ones.
    /// </summary>
    private bool AddRememberedPenetrationTargetUnchecked(int index, ref BulletData b, ulong instanceId)
    {
        int primaryCount = _penetrationInlineTargetCounts[index];
        if (primaryCount < 8)
        {
            _penetrationInlineTargetIds[index * 8 + primaryCount] = instanceId;
            _penetrationInlineTargetCounts[index] = (byte)(primaryCount + 1);
            return true;
        }

        int secondaryCount = _penetrationSecondaryTargetCounts[index];
        if (secondaryCount < 8)
        {
            _penetrationSecondaryTargetIds[index * 8 + secondaryCount] = instanceId;
            _penetrationSecondaryTargetCounts[index] = (byte)(secondaryCount + 1);
            return true;
        }

        int tertiaryCount = _penetrationTertiaryTargetCounts[index];
        if (tertiaryCount < 8)
        {
            _penetrationTertiaryTargetIds[index * 8 + tertiaryCount] = instanceId;
            _penetrationTertiaryTargetCounts[index] = (byte)(tertiaryCount + 1);
            return true;
        }

        // The set is allocated only after all 24 inline slots are used. Its Add returns false for
        // an id already present.
        b.penetratingTargetIds ??= new HashSet<ulong>();
        return b.penetratingTargetIds.Add(instanceId);
    }

    /// <summary>
    /// Only the counts are reset, so stale ids beyond a count are ignored rather than erased.
    /// releaseOverflow drops the set; otherwise the set is emptied and kept for reuse.
    /// </summary>
    private void ClearPenetratingTargets(int index, ref BulletData b, bool releaseOverflow = false)
    {
        _penetrationInlineTargetCounts[index] = 0;
        _penetrationSecondaryTargetCounts[index] = 0;
        _penetrationTertiaryTargetCounts[index] = 0;
        b.penetratingTargetIds?.Clear();
        if (releaseOverflow)
        {
            b.penetratingTargetIds = null;
        }

        b.lastHitInstanceId = 0;
    }

    /// <summary>
    /// Keeps only remembered ids that were seen again in this scan, compacting each tier in place
    /// in order. For example, tier [A, B, C] with current {A, C} becomes [A, C] with count 2.
    /// </summary>
    private void RemoveExitedPenetrationTargets(int index, ref BulletData b)
    {
        int primaryOffset = index * 8;
        int oldPrimaryCount = _penetrationInlineTargetCounts[index];
        int newPrimaryCount = 0;
        for (int i = 0; i < oldPrimaryCount; i++)
        {
            ulong targetId = _penetrationInlineTargetIds[primaryOffset + i];
            if (ContainsCurrentPenetrationTarget(targetId))
            {
                _penetrationInlineTargetIds[primaryOffset + newPrimaryCount++] = targetId;
            }
        }

        _penetrationInlineTargetCounts[index] = (byte)newPrimaryCount;

        int secondaryOffset = index * 8;
        int oldSecondaryCount = _penetrationSecondaryTargetCounts[index];
        int newSecondaryCount = 0;
        for (int i = 0; i < oldSecondaryCount; i++)
        {
            ulong targetId = _penetrationSecondaryTargetIds[secondaryOffset + i];
            if (ContainsCurrentPenetrationTarget(targetId))
            {
                _penetrationSecondaryTargetIds[secondaryOffset + newSecondaryCount++] = targetId;
            }
        }

        _penetrationSecondaryTargetCounts[index] = (byte)newSecondaryCount;

        int tertiaryOffset = index * 8;
        int oldTertiaryCount = _penetrationTertiaryTargetCounts[index];
        int newTertiaryCount = 0;
        for (int i = 0; i < oldTertiaryCount; i++)
        {
            ulong targetId = _penetrationTertiaryTargetIds[tertiaryOffset + i];
            if (ContainsCurrentPenetrationTarget(targetId))
            {
                _penetrationTertiaryTargetIds[tertiaryOffset + newTertiaryCount++] = targetId;
            }
        }

        _penetrationTertiaryTargetCounts[index] = (byte)newTertiaryCount;

        if (b.penetratingTargetIds != null)
        {
            // Removals are collected first, because removing from a HashSet while enumerating it
            // throws.
            _penetratingTargetIdsToRemove.Clear();
            foreach (ulong targetId in b.penetratingTargetIds)
            {
                if (!ContainsCurrentPenetrationTarget(targetId))
                {
                    _penetratingTargetIdsToRemove.Add(targetId);
                }
            }

            for (int i = 0; i < _penetratingTargetIdsToRemove.Count; i++)
            {
                b.penetratingTargetIds.Remove(_penetratingTargetIdsToRemove[i]);
            }
        }

        // Once nothing is remembered, the last-hit id no longer refers to a tracked target.
        if (GetRememberedPenetrationTargetCount(index, ref b) == 0)
        {
            b.lastHitInstanceId = 0;
        }
    }

    /// <summary>
    /// Reconciles the bullet's memory with the scan that just ended. The finally block clears the
    /// scan state even when the bullet is inactive or over and the memory is left alone.
    /// </summary>
    private void EndPenetrateOverlapScan(int index, ref BulletData b, bool isPenetrate)
    {
        if (!isPenetrate) return;

        try
        {
            if (!b.active || b.over) return;

            // A scan that touched nothing releases every remembered target, so those targets count
            // as new hits if touched again.
            if (CurrentPenetrationTargetCount == 0)
            {
                if (GetRememberedPenetrationTargetCount(index, ref b) > 0)
                {
                    ClearPenetratingTargets(index, ref b, releaseOverflow: false);
                    _penetrationOverlapSetCleanupCountLastUpdate++;
                }

                return;
            }

            // TryRegisterPenetrateHit also puts every current id into the memory, so the current
            // set is a subset of the remembered set. Equal counts therefore mean equal sets, and
            // nothing needs removing.
            if (CurrentPenetrationTargetCount == GetRememberedPenetrationTargetCount(index, ref b))
            {
                _penetrationOverlapSetFastPathCountLastUpdate++;
                return;
            }

            _penetrationOverlapSetCleanupCountLastUpdate++;
            RemoveExitedPenetrationTargets(index, ref b);
        }
        finally
        {
            ClearCurrentPenetrationTargets();
            _penetratingTargetIdsToRemove.Clear();
            _penetrationRememberedSetEmptyAtScanStart = false;
        }
    }

    /// <summary>
    /// Returns true when the hit should be applied. A non-penetrating bullet always gets true; a
    /// penetrating one gets true only for a target it is not already inside. The scan ordinal is a
    /// hint: if targets arrive in remembered order, each one is matched by position instead of by
    /// search. For example, with remembered [A, B], a scan of A then B takes the fast path twice
    /// and reaches ordinal 2.
    /// </summary>
    private bool TryRegisterPenetrateHit(int index, ref BulletData b, TowerDefenseCharacter character, bool isPenetrate)
    {
        if (!isPenetrate) return true;

        ulong targetId = character.GetInstanceId();
        int ordinal = _penetrationScanTargetOrdinal;
        if (!_penetrationRememberedSetEmptyAtScanStart &&
            TryGetRememberedPenetrationTargetAt(index, ordinal, out ulong rememberedTargetId) &&
            rememberedTargetId == targetId)
        {
            // The id sits at this remembered position, so it is an ongoing overlap and returns
            // false without applying another hit.
            AddCurrentPenetrationTargetUnchecked(targetId);
            _penetrationScanTargetOrdinal = ordinal + 1;
            _penetrationRememberedOrderFastPathCountLastUpdate++;
            return false;
        }

        if (!AddCurrentPenetrationTarget(targetId)) return false;

        _penetrationScanTargetOrdinal = ordinal + 1;
        // With the memory empty at scan start, every remembered id came from this scan and is
        // already in the current set, so the check above covers duplicates and the memory search
        // is skipped.
        if (_penetrationRememberedSetEmptyAtScanStart)
        {
            if (!AddRememberedPenetrationTargetUnchecked(index, ref b, targetId)) return false;
        }
        else if (!AddRememberedPenetrationTarget(index, ref b, targetId))
        {
            return false;
        }

        // lastHitInstanceId follows the most recent newly registered target.
        b.lastHitInstanceId = targetId;
        return true;
    }

    internal int PenetrationOverlapSetFastPathCountForTest => _penetrationOverlapSetFastPathCountLastUpdate;
    internal int PenetrationRememberedOrderFastPathCountForTest => _penetrationRememberedOrderFastPathCountLastUpdate;
    internal int PenetrationOverlapSetCleanupCountForTest => _penetrationOverlapSetCleanupCountLastUpdate;

    /// <summary>
    /// Pushes a new flag level and returns its depth for the matching EndSourceDespawnRequest. The
    /// array doubles when the depth reaches its length; for example, length 4 and new depth 4
    /// resize it to 8.
    /// </summary>
    private int BeginSourceDespawnRequest()
    {
        int depth = ++_sourceDespawnRequestDepth;
        if (depth >= _sourceDespawnRequests.Length)
        {
            Array.Resize(ref _sourceDespawnRequests, _sourceDespawnRequests.Length * 2);
        }

        _sourceDespawnRequests[depth] = false;
        return depth;
    }

    /// <summary>
    /// Marks the innermost open level. A depth outside the array, such as a negative one, is
    /// ignored.
    /// </summary>
    private void RequestSourceDespawn()
    {
        int depth = _sourceDespawnRequestDepth;
        if ((uint)depth < (uint)_sourceDespawnRequests.Length)
        {
            _sourceDespawnRequests[depth] = true;
        }
    }

    /// <summary>
    /// Reads and clears the flag, then sets the depth from the argument rather than decrementing
    /// it. Nested levels must therefore end in reverse order.
    /// </summary>
    private bool EndSourceDespawnRequest(int depth)
    {
        bool requested = (uint)depth < (uint)_sourceDespawnRequests.Length && _sourceDespawnRequests[depth];
        if ((uint)depth < (uint)_sourceDespawnRequests.Length)
        {
            _sourceDespawnRequests[depth] = false;
        }

        _sourceDespawnRequestDepth = depth - 1;
        return requested;
    }

    #endregion

    #region 碰撞检测逻辑

    /// <summary>
    /// Collides one bullet against characters for this update. It sweeps from
    /// collisionStartPosition to the bullet's current collision position, picks a candidate source,
    /// filters each candidate and applies hits. After the first hit it stops unless the bullet is
    /// penetrating, still active and its flight revision is unchanged.
    /// </summary>
    private void ProcessCollision(int index, Vector2 collisionStartPosition)
    {
        long totalTime = TowerDefensePerfProfiler.BeginHotPath();
        ref var b = ref _data[index];
        if (b.over || b.hitOver) {
            TowerDefensePerfProfiler.End("bulletField.collision.total", totalTime);
            return;
        }

        // With no characters registered, remembered penetration targets are dropped, so later
        // re-entry counts as fresh hits.
        if (!_hasRegisteredCharactersForFrame) {
            ClearPenetratingTargets(index, ref b, releaseOverflow: false);
            TowerDefensePerfProfiler.End("bulletField.collision.total", totalTime);
            return;
        }

        var registry = _collisionRegistryForFrame;

        var collisionPos = GetCollisionPos(ref b);
        var collisionHalfSize = GetCollisionHalfSize(ref b);
        var collisionEndPosition = collisionPos;
        var checkRect = GetSweptCollisionRect(collisionStartPosition, collisionEndPosition, collisionHalfSize);
        var displacement = collisionEndPosition - collisionStartPosition;
        // Diagonal motion needs the exact swept test. Motion along one axis sweeps out a
        // rectangle, so the box test alone is exact.
        bool usesSweptTest = !Mathf.IsZeroApprox(displacement.X) &&
            !Mathf.IsZeroApprox(displacement.Y);
        bool filterCollisionLine = ShouldFilterCollisionLine(b.checkAll, b.gridY);
        bool hitSameCampZombie = b.config?.hitSameCampZombie ?? false;
        bool canReuseCollisionGeometry = b.canReuseCollisionGeometry && !hitSameCampZombie;
        // On the reuse path without diagonal motion, FillCollisionOverlaps has already done the
        // box test. The per-candidate geometry check is then skipped, and collisionEnd and the
        // swept bounds stay at their unused defaults.
        bool hasUsableSweptGeometry = !canReuseCollisionGeometry || usesSweptTest;
        var collisionEnd = hasUsableSweptGeometry
            ? checkRect.Position + checkRect.Size
            : default;
        float sweptMinX = hasUsableSweptGeometry ? Mathf.Min(checkRect.Position.X, collisionEnd.X) : 0f;
        float sweptMaxX = hasUsableSweptGeometry ? Mathf.Max(checkRect.Position.X, collisionEnd.X) : 0f;
        float sweptMinY = hasUsableSweptGeometry ? Mathf.Min(checkRect.Position.Y, collisionEnd.Y) : 0f;
        float sweptMaxY = hasUsableSweptGeometry ? Mathf.Max(checkRect.Position.Y, collisionEnd.Y) : 0f;
        bool isPenetrate = IsPenetratingBullet(in b);

        long queryTime = TowerDefensePerfProfiler.BeginHotPath();
        // The routes are: cached overlaps for penetrating bullets that reuse geometry, scratch
        // overlaps for other reusing bullets, and raw candidates otherwise. Bullets allowed to hit
        // their own camp pass NOONE as the excluded camp.
        var candidates = canReuseCollisionGeometry
            ? (isPenetrate
                ? GetCollisionOverlapsCached(registry, checkRect, b.gridY, filterCollisionLine, b.camp)
                : GetCollisionOverlapsDirect(registry, checkRect, b.gridY, filterCollisionLine, b.camp))
            : GetCollisionCandidatesCached(registry, checkRect,
                filterCollisionLine ? b.gridY : int.MinValue,
                hitSameCampZombie ? TowerDefenseEnum.CHARACTER_CAMP.NOONE : b.camp);
        TowerDefensePerfProfiler.End("bulletField.collision.query", queryTime, candidates.Count);
        TowerDefensePerfProfiler.SampleHotPath("bulletField.collision.candidates", candidates.Count);
        // This snapshot lets the loop detect hits that change registry geometry and so invalidate
        // the overlap list.
        ulong geometryRevision = registry.GeometryRevision;
        // The durability sweep path handles hits itself and returns.
        if (b.config?.useDurabilityBlockingSweep == true) {
            ProcessDurabilityBlockingSweep(index, candidates, collisionStartPosition, collisionEndPosition,
                collisionHalfSize, filterCollisionLine, canReuseCollisionGeometry, hasUsableSweptGeometry,
                usesSweptTest, sweptMinX, sweptMaxX, sweptMinY, sweptMaxY);
            TowerDefensePerfProfiler.End("bulletField.collision.total", totalTime, candidates.Count);
            return;
        }
        bool hasAttackableTargetAhead = false;
        // The lookahead runs at most once, and only when at least one candidate is incapacitated.
        if (b.deprioritizeDisabledTargets)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                if (GodotObject.IsInstanceValid(candidate) &&
                    candidate.IsIncapacitatedTarget())
                {
                    hasAttackableTargetAhead = HasAttackableTargetAhead(in b);
                    break;
                }
            }
        }

        BeginPenetrateOverlapScan(index, ref b, isPenetrate);
        try
        {
            for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
            {
                var character = candidates[candidateIndex];
                if (!GodotObject.IsInstanceValid(character)) continue;
                if (!canReuseCollisionGeometry && !character.IsHitBoxEnabled) continue;

                if (!canReuseCollisionGeometry &&
                    filterCollisionLine &&
                    !character.IsTargetableFromLine(b.gridY, true))
                {
                    continue;
                }
                if (!character.targetRegistrationComponent.canProjectileCheck ||
                    !character.instance.canBeCollection) continue;

                // For plants hit by penetrating bullets, bit value 2 is added to the bullet's own
                // collision flags.
                int maskDyn = b.collisionFlags;
                if (character is TowerDefensePlant && isPenetrate)
                {
                    maskDyn |= 2;
                }

                if ((maskDyn & character.instance.maskFlags) == 0) continue;
                if (!CanTargetStruct(in b, character)) continue;

                // AI 攻击有无眩晕角色：只有视野内没有可攻击目标才转攻眩晕角色。
                if (hasAttackableTargetAhead && character.IsIncapacitatedTarget()) continue;

                // 检测高度限制
                if (b.checkHeight && b.projectileHeight > character.instance.height) continue;

                // Cheap bounds rejection runs before the costlier swept intersection against the
                // character's current active hit rect.
                if (hasUsableSweptGeometry)
                {
                    if (!character.TryGetActiveWorldHitRect(out var currentHitRect, false)) continue;
                    var currentEnd = currentHitRect.Position + currentHitRect.Size;
                    float minX = Mathf.Min(currentHitRect.Position.X, currentEnd.X);
                    float maxX = Mathf.Max(currentHitRect.Position.X, currentEnd.X);
                    if (sweptMaxX < minX || sweptMinX > maxX) continue;

                    float minY = Mathf.Min(currentHitRect.Position.Y, currentEnd.Y);
                    float maxY = Mathf.Max(currentHitRect.Position.Y, currentEnd.Y);
                    if (sweptMaxY < minY || sweptMinY > maxY ||
                        (usesSweptTest &&
                         !SweptCollisionIntersectsRect(collisionStartPosition, collisionEndPosition, collisionHalfSize,
                             currentHitRect))) continue;
                }

                long hitTime = TowerDefensePerfProfiler.BeginHotPath();
                var spike = TowerDefensePerfProfiler.BeginSpikeProbe();
                // A hit that deactivates the bullet or changes its flight revision ends the scan,
                // as does any hit by a non-penetrating bullet.
                int flightRevision = b.flightRevision;
                HitCharacterData(index, character, isPenetrate, true, true);
                TowerDefensePerfProfiler.End("bulletField.collision.hit", hitTime);
                TowerDefensePerfProfiler.EndSpikeProbe("bulletField.collision.hit", spike, 1);
                if (!b.active || !isPenetrate || b.flightRevision != flightRevision)
                {
                    return;
                }

                // Reaching here requires penetration, so on the reuse path the candidates are
                // cached overlaps. If a hit changed the geometry, the overlaps are refetched and
                // the loop restarts at 0, because candidateIndex -1 is incremented before use.
                if (canReuseCollisionGeometry && geometryRevision != registry.GeometryRevision)
                {
                    candidates = GetCollisionOverlapsCached(registry, checkRect, b.gridY, filterCollisionLine,
                        b.camp);
                    geometryRevision = registry.GeometryRevision;
                    candidateIndex = -1;
                }
            }
        }
        finally
        {
            // An inactive bullet skips reconciliation, and only the shared scan fields are reset
            // so the next bullet starts clean.
            if (b.active)
            {
                EndPenetrateOverlapScan(index, ref b, isPenetrate);
            }
            else if (isPenetrate)
            {
                ClearCurrentPenetrationTargets();
                _penetratingTargetIdsToRemove.Clear();
                _penetrationRememberedSetEmptyAtScanStart = false;
            }

            TowerDefensePerfProfiler.End("bulletField.collision.total", totalTime, candidates.Count);
        }
    }

    /// <summary>
    /// Searches a grid window around the bullet for a target that passes the main loop's filters,
    /// is not dying or destroyed, and is not incapacitated. The target must also not lie behind the
    /// bullet by more than 1 unit along fireDirX. For example, with direction -1 and bullet x 200,
    /// a target at 200.5 qualifies but one at 201.5 does not. A zero direction accepts either side.
    /// </summary>
    private bool HasAttackableTargetAhead(in BulletData b)
    {
        var registry = _collisionRegistryForFrame;
        if (!GodotObject.IsInstanceValid(registry)) return false;

        var nearbyTargets = registry.GetCharactersForGridWindowList(b.gridPos.X, b.gridPos.Y, IncapacitatedLaneSearchRange,
            0, false);
        float direction = b.fireDirX;
        for (int i = 0; i < nearbyTargets.Count; i++)
        {
            var target = nearbyTargets[i];
            if (!GodotObject.IsInstanceValid(target) ||
                target.die || target.nearDie || target.isDestroy ||
                !target.IsHitBoxEnabled ||
                !target.instance.canBeCollection ||
                !target.targetRegistrationComponent.canProjectileCheck ||
                (b.collisionFlags & target.instance.maskFlags) == 0 ||
                !CanTargetStruct(in b, target) ||
                (b.checkHeight && b.projectileHeight > target.instance.height) ||
                target.IsIncapacitatedTarget())
            {
                continue;
            }

            float targetX = target.GetGlobalPositionForPhysicsFrame(_collisionPhysicsFrameForUpdate).X;
            if (direction < 0f && targetX > b.pos.X + 1f) continue;
            if (direction > 0f && targetX < b.pos.X - 1f) continue;
            return true;
        }

        return false;
    }

    #endregion

}
