/*
 * Advances projectiles one physics step for each flight kind, keeps their grid row and cell in
 * step with where they can be hit, and supplies the geometry used for hit tests. Each Process*Data
 * method takes a BulletData by ref from _data, moves it, and calls RefreshGridPosFromCollision.
 * That method maps the collision point to a grid position, moves the index between row buckets,
 * and reads the cell from the per-frame snapshot built by PrepareMapGridColumnsForFrame. Tracking
 * projectiles pick targets through FindTrackTargetStruct, which draws on a search budget shared
 * across projectiles. The file also builds the animated-mesh render frame and resets and keys the
 * collision-candidate caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GArray=Godot.Collections.Array;
using GColor=Godot.Color;
using GDictionary=Godot.Collections.Dictionary;
using GObject=Godot.GodotObject;
using GRect2=Godot.Rect2;
using GVector2=Godot.Vector2;
using Mathf=Godot.Mathf;

public partial class BulletField : Node2D
{
/// <summary>
/// Picks one of three build paths each frame. Parallel jobs are used when the count reaches
/// AnimatedMeshParallelBuildThreshold and more than one row is populated. A homogeneous sequential
/// build is used when only one definition is active. A general sequential build covers everything
/// else. Every path with instances sits between one BeginFrame and one EndFrame(-1), with build and
/// upload timed separately.
/// </summary>
private void RenderSyncANIMATED_MESH(double delta) {
        // With no animated meshes, the renderer is touched only when it has been initialized, is
        // still a live object and reports buckets. In that case it gets an empty
        // BeginFrame/EndFrame pair; otherwise the method returns without doing anything.
        if (_animMeshCount == 0) {
            if (_animRendererInit
                && GodotObject.IsInstanceValid(_animRenderer)
                && _animRenderer.GetUnifiedBucketCountForTest() > 0) {
                _animRenderer.BeginFrame();
                _animRenderer.EndFrame(-1);
            }
            return;
        }
        AnimateMultiMeshRenderer renderer = AnimRenderer;
        // The animation clock is set before BeginFrame, so every instance built this frame reads
        // the same time.
        renderer.SetAnimationTime(_animMeshGlobalTimer);
        renderer.BeginFrame();

        long buildStart = TowerDefensePerfProfiler.BeginHotPath();
        if (_animMeshCount >= AnimatedMeshParallelBuildThreshold
            && HasMultiplePopulatedRows()) {
            long prepareStart = TowerDefensePerfProfiler.BeginHotPath();
            PrepareAnimatedMeshBuildJobs(renderer);
            TowerDefensePerfProfiler.End("bulletField.render.animatedMesh.prepare", prepareStart, _animMeshCount);

            long encodeStart = TowerDefensePerfProfiler.BeginHotPath();
            if (_animMeshActiveBuildJobs.Count > 1) {
                // The method-group delegate is cached in a field on first use, so later frames
                // reuse it instead of creating a new delegate each time.
                _animatedMeshBuildWorker ??= BuildAnimatedMeshJob;
                RunParallelItems(_animMeshActiveBuildJobs.Count, _animatedMeshBuildWorker);
            } else if (_animMeshActiveBuildJobs.Count == 1) {
                BuildAnimatedMeshJob(0);
            }
            TowerDefensePerfProfiler.End("bulletField.render.animatedMesh.encode", encodeStart, _animMeshCount);
        } else if (TryGetSingleActiveAnimatedDefinition(out int onlyDefinition)) {
            // Only this homogeneous path submits shadows here, right after its build.
            BuildHomogeneousAnimatedMeshSequential(renderer, onlyDefinition);
            SubmitAnimatedMeshShadows();
        } else {
            BuildAnimatedMeshSequential(renderer);
        }
        TowerDefensePerfProfiler.End("bulletField.render.animatedMesh.build", buildStart, _animMeshCount);

        long uploadStart = TowerDefensePerfProfiler.BeginHotPath();
        renderer.EndFrame(-1);
        TowerDefensePerfProfiler.End("bulletField.render.animatedMesh.upload", uploadStart, _animMeshCount);
    }

    /// <summary>
    /// Arcing shots (catapult, gravity, fall) subtract their altitude z from the lane Y, so they
    /// are tested where they appear. Other shots add their height offset. Example: pos (300, 200)
    /// with z = 50 gives (300, 150).
    /// </summary>
    private static GVector2 GetCollisionPos(ref BulletData b) {
        // Catapult/gravity/fall arcs may move entirely above the row where the projectile started.
        // Collect candidates at the projectile's true world position, then refresh its render lane.
        if (b.catapultOpen || b.useGravity || b.useFall) {
            return new GVector2(b.pos.X, (float)(b.pos.Y - b.z));
        }
        return new GVector2(b.pos.X, (float)(b.pos.Y + b.height));
    }

    /// <summary>
    /// Builds a rect centred on the collision point. Example: a centre of (300, 150) with a half
    /// size of (10, 5) gives position (290, 145) and size (20, 10).
    /// </summary>
    internal static GRect2 GetCollisionRect(ref BulletData b) {
        GVector2 center = GetCollisionPos(ref b);
        GVector2 halfSize = GetCollisionHalfSize(ref b);
        return new GRect2(center - halfSize, halfSize * 2f);
    }

    /// <summary>
    /// Abs stops a mirrored, negative scale from producing a negative rect size.
    /// </summary>
    internal static GVector2 GetCollisionHalfSize(ref BulletData b) {
        // The scale belongs to each projectile instance.
        return DefaultProjectileHitHalfSize * b.hitBoxScale.Abs();
    }

    /// <summary>
    /// Returns the box covering both endpoints, grown by the half size on every side. Example:
    /// start (0, 0), end (30, -10) and half (5, 5) give min (0, -10) and max (30, 0), so the rect
    /// has position (-5, -15) and size (40, 20).
    /// </summary>
    private static GRect2 GetSweptCollisionRect(GVector2 startPosition, GVector2 endPosition, GVector2 halfSize) {
        GVector2 min = new GVector2(Mathf.Min(startPosition.X, endPosition.X), Mathf.Min(startPosition.Y, endPosition.Y));
        GVector2 max = new GVector2(Mathf.Max(startPosition.X, endPosition.X), Mathf.Max(startPosition.Y, endPosition.Y));
        return new GRect2(min - halfSize, max - min + halfSize * 2f);
    }

    /// <summary>
    /// Slab test for a moving box. The target rect is widened by the mover's half size, which
    /// reduces the box to its centre point. The centre's path, start + delta·t for t in [0, 1], is
    /// then clipped against each axis. The result is true only if some t survives both axes.
    /// Min/Max handles target rects with negative size.
    /// </summary>
    internal static bool SweptCollisionIntersectsRect(GVector2 startPosition, GVector2 endPosition, GVector2 halfSize, GRect2 targetRect) {
        GVector2 targetEnd = targetRect.Position + targetRect.Size;
        float minX = Mathf.Min(targetRect.Position.X, targetEnd.X) - halfSize.X;
        float maxX = Mathf.Max(targetRect.Position.X, targetEnd.X) + halfSize.X;
        float minY = Mathf.Min(targetRect.Position.Y, targetEnd.Y) - halfSize.Y;
        float maxY = Mathf.Max(targetRect.Position.Y, targetEnd.Y) + halfSize.Y;
        GVector2 delta = endPosition - startPosition;
        float minimumTime = 0f;
        float maximumTime = 1f;
        // The Y axis narrows the interval X has already clipped. Short-circuiting skips Y when X
        // misses.
        return ClipSweptCollisionAxis(startPosition.X, delta.X, minX, maxX, ref minimumTime, ref maximumTime)
            && ClipSweptCollisionAxis(startPosition.Y, delta.Y, minY, maxY, ref minimumTime, ref maximumTime);
    }

    /// <summary>
    /// Clips one axis. With no motion on this axis the centre stays put, so it hits only if it
    /// already lies between the bounds, and the time interval is left unchanged. Otherwise the
    /// entry and exit times are computed. Example: origin 0, motion 10 and bounds [4, 8] give times
    /// 0.4 and 0.8, so [0, 1] narrows to [0.4, 0.8].
    /// </summary>
    private static bool ClipSweptCollisionAxis(float origin, float motion, float minimum, float maximum, ref float minimumTime, ref float maximumTime) {
        if (Mathf.IsZeroApprox(motion)) {
            return origin >= minimum && origin <= maximum;
        }
        float inverseMotion = 1f / motion;
        float nearTime = (minimum - origin) * inverseMotion;
        float farTime = (maximum - origin) * inverseMotion;
        // Negative motion crosses the maximum bound first. Example: origin 0, motion -10 and
        // bounds [-8, -4] give 0.8 and 0.4, which are swapped to 0.4 and 0.8.
        if (nearTime > farTime) {
            float swap = nearTime;
            nearTime = farTime;
            farTime = swap;
        }
        minimumTime = Mathf.Max(minimumTime, nearTime);
        maximumTime = Mathf.Min(maximumTime, farTime);
        // An interval of one instant (min equal to max) still counts, so a grazing touch is a hit.
        return minimumTime <= maximumTime;
    }

    /// <summary>
    /// Solves |start + motion·t − centre|² = r² as a·t² + b·t + c = 0 and returns the earliest t in
    /// [0, 1]. A start already inside the circle reports entry at the start itself.
    /// </summary>
    private static bool TryGetSegmentCircleEntryPosition(GVector2 startPosition, GVector2 endPosition, GVector2 circleCenter, float radius, out GVector2 entryPosition) {
        entryPosition = startPosition;
        GVector2 startDelta = startPosition - circleCenter;
        float radiusSquared = radius * radius;
        if (startDelta.LengthSquared() <= radiusSquared) {
            return true;
        }

        GVector2 motion = endPosition - startPosition;
        float a = motion.LengthSquared();
        // A start outside the circle with almost no motion can never enter it. Returning here also
        // avoids dividing by a zero a.
        if (a <= 0.000001f) {
            return false;
        }
        float b = 2f * startDelta.Dot(motion);
        float c = startDelta.LengthSquared() - radiusSquared;
        float discriminant = b * b - 4f * a * c;
        if (discriminant < 0f) {
            return false;
        }

        // The smaller root is the entry and the larger is the exit. Example: start (0, 0), end
        // (100, 0), centre (50, 0) and r = 30 give a = 10000, b = −10000, c = 1600. The
        // discriminant is 3.6e7, its root 6000, so t = 0.2 and the entry is (20, 0).
        float entryTime = (-b - Mathf.Sqrt(discriminant)) / (2f * a);
        // An entry after t = 1 is not reached this frame. An entry before 0 lies behind the start,
        // since the start is outside the circle.
        if (entryTime < 0f || entryTime > 1f) {
            return false;
        }
        entryPosition = startPosition + motion * entryTime;
        return true;
    }

    /// <summary>
    /// b.rect is the allowed area. The projectile is out of bounds only when its collision rect no
    /// longer overlaps that area at all.
    /// </summary>
    private static bool IsCollisionRectOutOfBounds(ref BulletData b) {
        // A swept rect crossing an edge needs this same rect to still be on the battle layer
        // when it arrives. Testing only b.rect despawns valid grid-boundary hits.
        return !AabbShapeUtil.Intersects(b.rect, GetCollisionRect(ref b));
    }

    /// <summary>
    /// Only straight shots with vertical velocity may leave their locked row. Arcing and tracking
    /// shots never may.
    /// </summary>
    private static bool CanPlanarProjectileChangeRows(ref BulletData b) {
        return !b.catapultOpen
            && !b.useGravity
            && !b.useFall
            && !b.trackOpen
            && !Mathf.IsZeroApprox(b.vel.Y);
    }

    /// <summary>
    /// The column always follows the mapped collision point. The row stays locked when lockGridY is
    /// set and the shot cannot change rows. Row buckets are updated only on a real row change,
    /// which keeps each index in exactly one bucket.
    /// </summary>
    private void RefreshGridPosFromCollision(int index, ref BulletData b) {
        Vector2I mappedGridPos = TowerDefenseManager.Instance.GetMapGridPos(GetCollisionPos(ref b));
        int newGridY = b.lockGridY && !CanPlanarProjectileChangeRows(ref b)
            ? b.gridY
            : mappedGridPos.Y;
        if (newGridY != b.gridY) {
            // The removal must use the old gridY, so it runs before gridY is overwritten.
            RemoveFromRowBucket(index, b.gridY);
            b.gridY = newGridY;
            AddToRowBucket(index, b.gridY);
        }
        b.gridPos = new Vector2I(mappedGridPos.X, newGridY);
        // Reads the per-frame snapshot, not the live map, so the result reflects the last
        // PrepareMapGridColumnsForFrame.
        b.cell = GetMapCellForFrame(b.gridPos);
        RefreshBulletGroundData(index, ref b);
    }

    /// <summary>
    /// Builds the [column][row] cell snapshot from map.plantGrid. The rebuild is skipped while both
    /// the map object and its PlantGridRevision are unchanged. The arrays only grow, and any slots
    /// a smaller grid no longer uses are cleared and their counts zeroed.
    /// </summary>
    private void PrepareMapGridColumnsForFrame() {
        TowerDefenseBattleFeatureMap map = TowerDefenseManager.GetMapFeature();
        // With no usable map, every filled slot is cleared and the column count drops to 0, so
        // GetMapCellForFrame returns null for any position.
        if (!GodotObject.IsInstanceValid(map) || map.plantGrid == null) {
            // The snapshot is already empty, so there is nothing to clear.
            if (_mapGridSnapshotFeature == null && _mapGridColumnCountForFrame == 0) {
                return;
            }
            for (int staleColumn = 0; staleColumn < _mapGridColumnCountForFrame; staleColumn++) {
                TowerDefenseCellInstance[] staleRow = _mapGridCellsForFrame[staleColumn];
                if (staleRow != null && _mapGridRowCountsForFrame[staleColumn] > 0) {
                    Array.Clear(staleRow, 0, _mapGridRowCountsForFrame[staleColumn]);
                }
                _mapGridRowCountsForFrame[staleColumn] = 0;
            }
            _mapGridColumnCountForFrame = 0;
            _mapGridSnapshotFeature = null;
            _mapGridSnapshotRevision = 0UL;
            return;
        }

        ulong revision = map.PlantGridRevision;
        if (ReferenceEquals(_mapGridSnapshotFeature, map) && _mapGridSnapshotRevision == revision) {
            return;
        }

        Godot.Collections.Array<GArray> plantGrid = map.plantGrid;
        int columnCount = plantGrid.Count;
        // Both parallel arrays grow together so their column indexes stay aligned. Array.Resize
        // keeps existing contents.
        if (_mapGridCellsForFrame.Length < columnCount) {
            Array.Resize(ref _mapGridCellsForFrame, columnCount);
            Array.Resize(ref _mapGridRowCountsForFrame, columnCount);
        }
        for (int column = 0; column < columnCount; column++) {
            GArray rows = plantGrid[column];
            int rowCount = rows?.Count ?? 0;
            TowerDefenseCellInstance[] cells = _mapGridCellsForFrame[column];
            // Array.Resize on a null reference allocates a new array, so each column slot is
            // non-null after this step.
            if (cells == null || cells.Length < rowCount) {
                Array.Resize(ref cells, rowCount);
                _mapGridCellsForFrame[column] = cells;
            }

            // The TowerDefenseCellInstance wrapper is a reusable restricted handle, so this is
            // two array reads plus a direct wrapper cast instead of a Dictionary lookup per
            // candidate query or projectile/map-grid refresh.
            for (int row = 0; row < rowCount; row++) {
                Variant cellValue = rows[row];
                // Nil entries become null, and any object that is not a TowerDefenseCellInstance
                // also becomes null through the as cast.
                cells[row] = cellValue.VariantType == Variant.Type.Nil
                    ? null
                    : cellValue.AsGodotObject() as TowerDefenseCellInstance;
            }
            int previousCount = _mapGridRowCountsForFrame[column];
            // Clears the slots past the new row count, which drops references from a previously
            // taller column.
            if (cells != null && previousCount > rowCount) {
                Array.Clear(cells, rowCount, previousCount - rowCount);
            }
            _mapGridRowCountsForFrame[column] = rowCount;
        }
        // Columns beyond the new width are emptied and their counts zeroed.
        for (int staleColumn = columnCount; staleColumn < _mapGridColumnCountForFrame; staleColumn++) {
            TowerDefenseCellInstance[] staleCells = _mapGridCellsForFrame[staleColumn];
            if (staleCells != null && _mapGridRowCountsForFrame[staleColumn] > 0) {
                Array.Clear(staleCells, 0, _mapGridRowCountsForFrame[staleColumn]);
            }
            _mapGridRowCountsForFrame[staleColumn] = 0;
        }
        _mapGridColumnCountForFrame = columnCount;
        _mapGridSnapshotFeature = map;
        _mapGridSnapshotRevision = revision;
    }

    private TowerDefenseCellInstance GetMapCellForFrame(Vector2I gridPos) {
        // Grid coordinates are 1-based: index 0 and anything past the collision map or the
        // snapshot returns null. Example: (3, 2) on a 9×5 map with a 10-column snapshot reads
        // cells[3][2], provided column 3 holds more than 2 rows.
        if (gridPos.X < 1 || gridPos.Y < 1
            || gridPos.X > _collisionMapColumnCountForFrame
            || gridPos.Y > _collisionMapRowCountForFrame
            || gridPos.X >= _mapGridColumnCountForFrame) {
            return null;
        }
        if (_mapGridCellsForFrame[gridPos.X] == null
            || gridPos.Y >= _mapGridRowCountsForFrame[gridPos.X]) {
            return null;
        }
        return _mapGridCellsForFrame[gridPos.X][gridPos.Y];
    }

    // 保持与原 Godot Tween.InterpolateValue 公式一致（InterpolateValue -> Simple.MathInterpolate）。
    private static float EvalTweenEase(float t, Tween.EaseType ease, Tween.TransitionType trans) {
        // Input is clamped, so out-of-range t returns exact endpoints. Each ease is then built
        // from the single In curve. Example: Out with Quad at t = 0.25 gives 1 − 0.75² = 0.4375.
        // InOut with Quad at t = 0.25 gives 0.5² · 0.5 = 0.125.
        if (t <= 0f) return 0f;
        if (t >= 1f) return 1f;

        switch (ease) {
            case Tween.EaseType.In:
                return EvalTransition(trans, t);
            case Tween.EaseType.Out:
                return 1f - EvalTransition(trans, 1f - t);
            case Tween.EaseType.InOut:
                return t < 0.5f
                    ? EvalTransition(trans, 2f * t) * 0.5f
                    : 1f - EvalTransition(trans, 2f * (1f - t)) * 0.5f;
            case Tween.EaseType.OutIn:
                return t < 0.5f
                    ? (1f - EvalTransition(trans, 1f - 2f * t)) * 0.5f
                    : EvalTransition(trans, 2f * t - 1f) * 0.5f + 0.5f;
        }

        // An ease value not listed above falls back to the plain In curve.
        return EvalTransition(trans, t);
    }

    /// <summary>
    /// Returns the In form of each transition on [0, 1]. Any unlisted transition is treated as
    /// Linear.
    /// </summary>
    private static float EvalTransition(Tween.TransitionType trans, float t) {
        switch (trans) {
            case Tween.TransitionType.Linear:
                return t;
            case Tween.TransitionType.Quad:
                return t * t;
            case Tween.TransitionType.Quint:
                return t * t * t * t * t;
            case Tween.TransitionType.Quart:
                return t * t * t * t;
            case Tween.TransitionType.Cubic:
                return t * t * t;
            case Tween.TransitionType.Sine:
                return 1f - Mathf.Cos(t * Mathf.Pi * 0.5f);
            case Tween.TransitionType.Expo:
                // Expo is forced to exactly 0 at t = 0. Otherwise 2^(10(t−1)) gives about 0.00098
                // there and reaches 1 at t = 1.
                return t <= 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
            case Tween.TransitionType.Circ:
                // Max(0, …) keeps the square root's argument non-negative if t slightly exceeds 1.
                return -(Mathf.Sqrt(Mathf.Max(0f, 1f - t * t)) - 1f);
            case Tween.TransitionType.Back:
                // Back dips below zero before rising. Example: t = 0.5 gives 0.25 · (1.35079 −
                // 1.70158) ≈ −0.088.
                return t * t * (2.70158f * t - 1.70158f);
        }
        return t;
    }

    /// <summary>
    /// Handles straight shots in order: optional grid refresh, ground-block check, linear move,
    /// optional vertical-offset animation, grid refresh when Y moved, then despawn if out of bounds
    /// or past range. The ground check runs before the move, so a blocked shot does not advance.
    /// </summary>
    private void ProcessShooterData(double delta, ulong currentFrame, int index) {
        ref var b = ref _data[index];
        if (ShouldRefreshGrid(index)) RefreshGridPosFromCollision(index, ref b);

        // Shooter keeps attacking after the shooter plant has been hidden/destroyed.
        // It cannot advance across or through a ground obstacle; if an obstacle remains in
        // the projectile's cell after movement, land immediately at the cell's near edge.
        if (CheckShooterGroundBlock(index, ref b)) return;
        b.pos += b.vel * (float)delta;
        // A grid refresh after moving is triggered only by vertical motion or an offset animation,
        // because only these can change the row.
        bool moved = !Mathf.IsZeroApprox(b.vel.Y);
        if (b.yOffsetDuration > 0 && b.yOffsetTimer < b.yOffsetDuration) {
            moved = true;
            float prevYOffset = b.yOffset;
            b.yOffsetTimer += (float)delta;
            if (b.yOffsetTimer >= b.yOffsetDuration) {
                b.yOffset = b.yOffsetTarget;
                b.yOffsetDuration = 0;
            } else {
                // yOffset is linear in time. Example: target 40, duration 0.5 and timer 0.25 give
                // 20. When the timer finishes, the value snaps to the target and the duration is
                // zeroed, so the animation never runs again.
                b.yOffset = b.yOffsetTarget * (b.yOffsetTimer / b.yOffsetDuration);
            }
            // Only the change since last frame is added to pos.Y, so other vertical motion is kept
            // and the total shift ends at exactly yOffsetTarget.
            b.pos.Y += (b.yOffset - prevYOffset);
        }
        if (moved) RefreshGridPosFromCollision(index, ref b);
        
        if (IsCollisionRectOutOfBounds(ref b)) {
            Despawn(index);
            return;
        }

        // A fireLength of −1 turns off the range limit. Both sides are squared to avoid a square
        // root, so a checkDistance of 400 compares against 160000.
        if (b.fireLength != -1 && b.savePos.DistanceSquaredTo(b.pos) > b.checkDistance * b.checkDistance) {
            Despawn(index);
            return;
        }
    }

    /// <summary>
    /// Sign convention: a positive ySpeed means falling, because z -= ySpeed·dt and gravity raises
    /// ySpeed every frame.
    /// </summary>
    private void ProcessGravityData(double delta, ulong currentFrame, int index) {
        ref var b = ref _data[index];
        if (ShouldRefreshGrid(index)) RefreshGridPosFromCollision(index, ref b);

        b.ySpeed += b.gravity * b.gravityScale * delta; 
        b.z -= b.ySpeed * delta; 
        // Hits are enabled only while falling and less than 60 above the ground. Example: z 150
        // with ground 100 is 50 above, so a descending shell can hit.
        if (b.ySpeed >= 0 && b.z - b.groundHeight < 60) {
            b.collisionEnabled = true;
        } else {
            b.collisionEnabled = false;
        }

        // Landing returns before the horizontal move, so pos does not advance on the landing
        // frame.
        if (b.z <= b.groundHeight) { 
            b.collisionEnabled = false;
            LandData(index); 
            return; 
        } 
        
        b.pos += b.vel * (float)delta;
    }

    private void ProcessFallData(double delta, ulong currentFrame, int index) {
        ref var b = ref _data[index];
        if (ShouldRefreshGrid(index)) RefreshGridPosFromCollision(index, ref b);

        // Only a body above the ground keeps falling. Hits are allowed within 100 of the ground,
        // whether the body is rising or falling.
        if (b.z > b.groundHeight) {
            b.ySpeed += b.gravity * b.gravityScale * delta;
            b.z -= b.ySpeed * delta;
            if (b.z - b.groundHeight <= 100) {
                b.collisionEnabled = true;
            } else {
                b.collisionEnabled = false;
            }
        } else {
            b.collisionEnabled = false;
            // Landing takes its grid position from b.pos rather than the collision point, and
            // keeps the locked row when lockGridY is set.
            Vector2I gridPos = TowerDefenseManager.Instance.GetMapGridPos(b.pos);
            b.gridPos = b.lockGridY ? new Vector2I(gridPos.X, b.gridY) : gridPos;
            LandData(index);
            return;
        }

        b.pos += b.vel * (float)delta;
    }

    private void ProcessCatapultData(double delta, ulong currentFrame, int index, GVector2 collisionStartPosition) {
        ref var b = ref _data[index];
        if (ShouldRefreshGrid(index)) RefreshGridPosFromCollision(index, ref b);
        
        b.catapultTimer += delta;

        // While ascending or waiting offscreen, the sky-drop path replaces all catapult physics
        // and leaves hits off. Once Descending, the shot falls through the normal code below.
        if (b.catapultSkyDrop && b.catapultSkyDropPhase != CatapultSkyDropPhase.Descending) {
            ProcessCatapultSkyDropAscentAndWait(ref b, delta);
            return;
        }
        
        // Match original: this·ySpeed += CatapultGravity·dt; this·z -= ySpeed·dt
        b.ySpeed += CatapultGravity * delta;
        b.z -= b.ySpeed * delta;
        b.pos += b.vel * (float)delta;
        
        // Hits are live only while falling (ySpeed > 0), within 100 of the ground and not blocked.
        // Priority block zones are checked first and can consume the shot.
        if (b.ySpeed > 0 && b.z - b.groundHeight < 100 && !b.blocked) {
            b.collisionEnabled = true;
            if (ProcessPriorityCatapultBlockZones(index, collisionStartPosition)) {
                return;
            }

            // A descending projectile hits its target directly once it is within 25 px
            // of the target's world position.
            if (!b.hitOver
                && GodotObject.IsInstanceValid(b.target)
                && !b.target.die
                && b.target.targetRegistrationComponent.canProjectileCheck
                && CanTargetStruct(in b, b.target)) {
                GVector2 targetPosition = b.target.GetGlobalPositionForPhysicsFrame(_collisionPhysicsFrameForUpdate);
                // Distances are compared squared: 625 is 25².
                if (b.pos.DistanceSquaredTo(targetPosition) < 625.0) {
                    HitCharacterData(index, b.target, IsPenetratingBullet(in b), true, true);
                    return;
                }
            }
        } else {
            b.collisionEnabled = false;
        }

        // Landing needs ySpeed >= 0, so a shell still rising below ground height is not landed. z
        // is clamped to the ground before LandData.
        if (b.z <= b.groundHeight && b.ySpeed >= 0) {
            b.z = b.groundHeight;
            b.ySpeed = 0;
            b.isGround = true;
            b.collisionEnabled = false;
            LandData(index);
            return;
        }
    }

    /// <summary>
    /// Runs the sky-drop state machine. Ascending rises linearly with an eased sideways drift, then
    /// keeps rising until fully above the viewport. OffscreenWait then counts down. Finally the
    /// shot is placed above catapultTargetPos and switched to Descending.
    /// </summary>
    private void ProcessCatapultSkyDropAscentAndWait(
        ref BulletData b,
        double delta
    ) {
        b.collisionEnabled = false;
        if (b.catapultSkyDropPhase == CatapultSkyDropPhase.Ascending) {
            // The 0.01 s floor avoids dividing by zero when the configured ascent is zero.
            double ascentDuration = Math.Max(0.01, b.catapultSkyDropAscentDuration);
            b.catapultSkyDropAscentElapsed = Math.Min(
                ascentDuration,
                b.catapultSkyDropAscentElapsed + delta);
            float progress = (float) (b.catapultSkyDropAscentElapsed / ascentDuration);

            // Ease-out cubic horizontal offset: the horizontal velocity reaches zero at
            // the end of the ascent.
            float inverse = 1f - progress;
            // Ease-out cubic. Example: progress 0.5 gives inverse 0.5 and eased 0.875, so 87.5% of
            // the drift is done halfway through the ascent.
            float eased = 1f - inverse * inverse * inverse;
            // The floor of 1 keeps the shot rising even if the end Z is not above the launch Z, so
            // the rise past the viewport can finish.
            double speed = Math.Max(
                1.0,
                (b.catapultSkyDropAscentEndZ - b.catapultSkyDropLaunchZ) / ascentDuration);
            b.pos = new GVector2(
                b.catapultSkyDropLaunchPos.X - b.catapultSkyDropAscentHorizontalOffset * eased,
                b.catapultSkyDropLaunchPos.Y);
            b.z = b.catapultSkyDropLaunchZ
                + (b.catapultSkyDropAscentEndZ - b.catapultSkyDropLaunchZ) * progress;
            // This is the time derivative of the eased drift: −offset · 3(1−p)² / duration. It
            // reaches zero when p = 1.
            b.vel = new GVector2(
                -b.catapultSkyDropAscentHorizontalOffset * 3f * inverse * inverse
                    / (float) ascentDuration,
                0f);
            // Negative ySpeed means rising in this convention.
            b.ySpeed = -speed;

            if (b.catapultSkyDropAscentElapsed < ascentDuration) {
                return;
            }
            if (!IsSkyDropFullyAboveViewport(ref b)) {
                // Until the bullet is fully above the viewport, keep it rising at the
                // ascent speed with no horizontal motion.
                b.pos = new GVector2(
                    b.catapultSkyDropLaunchPos.X - b.catapultSkyDropAscentHorizontalOffset,
                    b.catapultSkyDropLaunchPos.Y);
                // Past the ascent time, z grows directly by speed·dt, and the drift stays fixed at
                // its full offset.
                b.z += speed * delta;
                b.vel = GVector2.Zero;
                return;
            }

            b.catapultSkyDropPhase = CatapultSkyDropPhase.OffscreenWait;
            b.catapultSkyDropWaitRemaining = b.catapultSkyDropOffscreenWaitSeconds;
            b.vel = GVector2.Zero;
            b.ySpeed = 0;
            return;
        }

        if (b.catapultSkyDropPhase != CatapultSkyDropPhase.OffscreenWait) {
            return;
        }
        // The countdown is clamped at zero, and the descent starts on the frame it reaches zero.
        b.catapultSkyDropWaitRemaining = Math.Max(
            0.0,
            b.catapultSkyDropWaitRemaining - delta);
        if (b.catapultSkyDropWaitRemaining > 0.0) {
            return;
        }

        float visibleTop = GetVisibleWorldRect().Position.Y;
        b.pos = b.catapultTargetPos;
        // Start the descent with the whole bullet above the top of the viewport.
        b.z = b.catapultTargetPos.Y - visibleTop + b.catapultSkyDropVisualRadius + 4f;
        b.vel = GVector2.Zero;
        b.ySpeed = 0;
        b.catapultSkyDropPhase = CatapultSkyDropPhase.Descending;
    }

    private bool IsSkyDropFullyAboveViewport(ref BulletData bullet) {
        // The drawn centre is pos.Y − z. Adding the radius, with a negative radius treated as 0,
        // gives the bottom edge, which must be above the viewport top.
        return (float)(bullet.pos.Y - bullet.z) + Math.Max(0f, bullet.catapultSkyDropVisualRadius)
            < GetVisibleWorldRect().Position.Y;
    }

    /// <summary>
    /// Maps the screen rect's four corners through the inverse canvas transform and takes their
    /// bounding box, so zoom, pan and rotation are included. Without a viewport, a very large rect
    /// is returned instead.
    /// </summary>
    private GRect2 GetVisibleWorldRect() {
        Viewport viewport = GetViewport();
        if (!GodotObject.IsInstanceValid(viewport)) {
            return new GRect2(-100_000f, -100_000f, 200_000f, 200_000f);
        }
        GRect2 visible = viewport.GetVisibleRect();
        Transform2D inverse = viewport.GetCanvasTransform().AffineInverse();
        GVector2[] corners = {
            inverse * visible.Position,
            inverse * new GVector2(visible.End.X, visible.Position.Y),
            inverse * new GVector2(visible.Position.X, visible.End.Y),
            inverse * visible.End,
        };
        // Starts as a zero-size rect at the first corner, then Expand grows it to include each
        // corner.
        GRect2 bounds = new GRect2(corners[0], GVector2.Zero);
        foreach (GVector2 corner in corners) {
            bounds = bounds.Expand(corner);
        }
        return bounds;
    }

    /// <summary>
    /// Checks the target, retargets when it is invalid, and re-searches on a frame interval. The
    /// velocity turns straight at the target while the rotation only eases toward it. A 30-unit
    /// entry circle around the target decides hits without overshoot. Without a target, the shot
    /// flies straight and is despawned out of bounds or past range.
    /// </summary>
    private void ProcessTrackData(double delta, ulong currentFrame, int index) {
        ref var b = ref _data[index];
        var target = b.target;
        bool targetValid = GodotObject.IsInstanceValid(target);
        if (targetValid && !target.targetRegistrationComponent.canProjectileCheck) {
            targetValid = false;
        }
        if (targetValid) {
            if (target.nearDie || target.die || !CanTargetStruct(in b, target) || !CanCollisionStruct(in b, target.instance.maskFlags)) {
                targetValid = false;
            }
        }
        if (targetValid && !target.IsHitBoxEnabled) {
            targetValid = false;
        }
        if (!targetValid) {
            b.target = null;
            FindTrackTargetStruct(index, currentFrame);
            target = b.target;
        }

        int trackSearchInterval = GodotObject.IsInstanceValid(target)
            ? b.trackSearchInterval
            : b.trackNoTargetInterval;
        // An interval of 0 or less turns off the re-search and avoids a modulo by zero.
        // FindTrackTargetStruct does nothing while a valid target is held, so this step only fills
        // an empty lock.
        if (trackSearchInterval > 0 && currentFrame % (ulong)trackSearchInterval == 0) {
            RefreshGridPosFromCollision(index, ref b);
            FindTrackTargetStruct(index, currentFrame);
            target = b.target;
        }
        
        if (GodotObject.IsInstanceValid(target)) {
            GVector2 targetPos = target.GetGlobalPositionForPhysicsFrame(currentFrame);
            GVector2 dir = (targetPos - b.pos).Normalized();
            // delta · 5 is the blend fraction, so the sprite turns gradually while the velocity
            // points straight at the target.
            b.rotation = (float)Mathf.LerpAngle(b.rotation, dir.Angle(), delta * 5);
            b.vel = dir * b.speed;
            GVector2 startPosition = b.pos;
            GVector2 nextPosition = startPosition + b.vel * (float)delta;
            if (TryGetSegmentCircleEntryPosition(startPosition, nextPosition, targetPos, 30f, out GVector2 entryPosition)) {
                // A big tracker may overshoot near its target within one frame. Hit at the
                // exact circle-entry point rather than moving all the way through it.
                b.pos = entryPosition;
                HitCharacterData(index, target, false, true, true);
                return;
            }
            b.pos = nextPosition;
        } else {
            // No target: keep moving in the last direction, or along the current rotation.
            GVector2 dir = b.vel;
            // With almost no velocity, the facing angle supplies the direction, so a shot without
            // a target still moves.
            if (dir.LengthSquared() <= 0.01f) dir = new GVector2(Mathf.Cos(b.rotation), Mathf.Sin(b.rotation));
            b.vel = dir.Normalized() * b.speed;
            b.pos += b.vel * (float)delta;
            if (IsCollisionRectOutOfBounds(ref b)) {
            Despawn(index);
                return;
            }
        }

        if (b.fireLength != -1 && b.savePos.DistanceSquaredTo(b.pos) > b.checkDistance * b.checkDistance) {
            Despawn(index);
            return;
        }
    }

    /// <summary>
    /// Processes the relatively expensive target refresh on a projectile's original
    /// physics-frame parity once not every bullet must run it in the same frame.
    /// </summary>
    private void ProcessTrackCheckData(ulong currentFrame, int index) {
        ref var b = ref _data[index];
        if (b.over) return;

        int trackSearchInterval = GodotObject.IsInstanceValid(b.target)
            ? b.trackSearchInterval
            : b.trackNoTargetInterval;
        if (trackSearchInterval <= 0) return;
        if ((ulong)((long)currentFrame + b.randFreshIndex) % (ulong)trackSearchInterval != 0) return;

        bool targetValid = GodotObject.IsInstanceValid(b.target);
        if (targetValid && !b.target.targetRegistrationComponent.canProjectileCheck) {
            targetValid = false;
        }
        if (targetValid) {
            if (b.target.nearDie || b.target.die || !CanTargetStruct(in b, b.target)
                || !CanCollisionStruct(in b, b.target.instance.maskFlags)) {
                targetValid = false;
            }
        }
        if (targetValid && !b.target.IsHitBoxEnabled) {
            targetValid = false;
        }
        if (!targetValid) {
            b.target = null;
            FindTrackTargetStruct(index, currentFrame);
        }

        // A restarted refresh may leave no target even when the projectile is already
        // outside the battle layer. Remove only this genuinely no-target projectile;
        // a still-valid target remains owned by the inline movement/hit path.
        if (!GodotObject.IsInstanceValid(b.target) && IsCollisionRectOutOfBounds(ref b)) {
            Despawn(index);
        }
    }

    /// <summary>
    /// Does nothing while a valid target is held or once the shared budget is spent. Otherwise it
    /// chooses one of two search modes, and each search attempt uses one budget unit whether or not
    /// it finds a target.
    /// </summary>
    private void FindTrackTargetStruct(int index, ulong physicsFrame) {
        ref var b = ref _data[index];
        if (GodotObject.IsInstanceValid(b.target)) return;
        if (_trackSearchBudgetUsed >= TrackSearchBudget) return;

        // With trackHitLimit above 1, the method scans the camp's targets for the nearest eligible
        // zombie not yet in trackHitNames. A strict less-than keeps the first of equally distant
        // targets.
        if (b.config?.trackHitLimit > 1) {
            // TrackBullet2 (磁力伸缩(紫方舟))
            _trackSearchBudgetUsed++;
            float nearestDistanceSquared = float.PositiveInfinity;
            var orderedTargets = TowerDefenseManager.Instance.GetCampTarget(b.camp, true);
            for (int targetIndex = 0; targetIndex < orderedTargets.Count; targetIndex++) {
                TowerDefenseCharacter target = (TowerDefenseCharacter)(GodotObject)orderedTargets[targetIndex];
                if (target is not TowerDefenseZombie
                    || !GodotObject.IsInstanceValid(target)
                    || target.die || target.nearDie
                    || (b.trackHitNames?.Contains(GetSavedCharacterName(target)) ?? false)
                    || !CanTargetStruct(in b, target)
                    || !CanCollisionStruct(in b, target.instance.maskFlags)
                    || target.targetRegistrationComponent?.canProjectileCheck != true
                    || !target.IsHitBoxEnabled) {
                    continue;
                }

                float distanceSquared = b.pos.DistanceSquaredTo(
                    target.GetGlobalPositionForPhysicsFrame(physicsFrame));
                if (distanceSquared >= nearestDistanceSquared) continue;
                nearestDistanceSquared = distanceSquared;
                b.target = target;
            }
        } else {
            // TrackBullet1 (追踪(绿方舟)) / BulletBullet3 (磁力飞铲蓝方舟)
            // Magnetic bullets may hold an injected target that the map's nearest-line query
            // cannot return (for example gravestone-only fixtures in Camp 2).  Treat that
            // valid GDScript `magnetic_target` as the next-frame lock before asking for a
            // normal nearest target, preserving the original once-per-frame parity scheme.
            if (GodotObject.IsInstanceValid(b.magneticTarget)
                && !b.magneticTarget.nearDie && !b.magneticTarget.die
                && CanTargetStruct(in b, b.magneticTarget)
                && CanCollisionStruct(in b, b.magneticTarget.instance.maskFlags)
                && b.magneticTarget.targetRegistrationComponent.canProjectileCheck
                && b.magneticTarget.IsHitBoxEnabled) {
                b.target = b.magneticTarget;
                _trackSearchBudgetUsed++;
                return;
            }

            // A failed search still uses budget, which limits the number of retries per frame.
            TowerDefenseCharacter nearestTarget = TowerDefenseManager.Instance
                .GetProjectileTargetNearestForPhysicsFrame(
                    b.pos, b.gridPos, b.collisionFlags, b.camp, b.speed, physicsFrame, true,
                    b.deprioritizeDisabledTargets);
            if (!GodotObject.IsInstanceValid(nearestTarget)) {
                _trackSearchBudgetUsed++;
                return;
            }
            b.target = nearestTarget;
            // For a plant, the final target is whatever the plant's cell GetTarget returns for
            // these flags. That can be a different character in the same cell.
            if (b.target is TowerDefensePlant && GodotObject.IsInstanceValid(nearestTarget.cell)) {
                // GetProjectileTarget already applies the bullet flags/camp; do not re-run
                // GetTarget's independent plant scan or its extra RNG draw per projectile.
                b.target = nearestTarget.cell.GetTarget(b.collisionFlags, b.camp, true, false);
            }
            _trackSearchBudgetUsed++;
        }
    }

    /// <summary>
    /// With hitSameCampZombie set, a target needs to be non-immune and to have mask bit 1 set. It
    /// must also be a zombie of any camp, or any character from another camp. Otherwise, a
    /// zombie-fired shot never targets a gravestone, and anything else is allowed only across
    /// camps.
    /// </summary>
    private static bool CanTargetStruct(in BulletData b, TowerDefenseCharacter character) {
        if (b.config?.hitSameCampZombie ?? false) {
            // Match Zombie.gd's make_can_target: same-camp candidates are allowed only for
            // enabled zombies. Friendly gravestones remain ignored even for TrackBullet2.
            return !character.IsEffectImmune
                && (character.instance.maskFlags & 1) != 0
                && (character is TowerDefenseZombie || b.camp != character.camp);
        }
        // Gravestone04 can explode without owning a camp.  Keep it from being
        // hit by zombie-owned acid/splash projectiles, but leave plant-owned
        // impacts and every camp-owned gravestone flow unchanged.
        if (b.fireCharacter is TowerDefenseZombie && character is TowerDefenseGravestone) {
            return false;
        }
        return b.camp != character.camp;
    }

    private static bool CanCollisionStruct(in BulletData b, int maskFlags) {
        // Any shared bit qualifies. Example: maskFlags 0b0110 and collisionFlags 0b0010 overlap.
        return (maskFlags & b.collisionFlags) != 0;
    }

    /// <summary>
    /// Reports whether row filtering applies. It does not when checkAll is set. With no known rows,
    /// every gridY except int.MinValue is filtered. Otherwise only rows 1 to the row count are
    /// filtered.
    /// </summary>
    private bool ShouldFilterCollisionLine(bool checkAll, int gridY) {
        if (checkAll) return false;
        if (_collisionMapRowCountForFrame <= 0) {
            return gridY != int.MinValue;
        }
        return gridY >= 1 && gridY <= _collisionMapRowCountForFrame;
    }

    /// <summary>
    /// Clears only the entries in use (the list keeps them for reuse), empties the lookup, drops
    /// the most-recent pointer, stamps the new revision, zeros the statistics and then resets the
    /// overlap cache too.
    /// </summary>
    private void ResetCollisionCandidateCache(
        ulong registryRevision,
        ulong geometryRevision) {
        for (int entryIndex = 0; entryIndex < _collisionCandidateCacheEntryCount; entryIndex++) {
            _collisionCandidateCacheEntries[entryIndex].Clear();
        }
        _collisionCandidateCacheLookup.Clear();
        _collisionCandidateCacheEntryCount = 0;
        _collisionCandidateCacheMostRecentIndex = -1;
        _collisionCandidateCacheHasMostRecent = false;
        _collisionCandidateCacheRevision = registryRevision;
        _collisionCandidateCacheBuildCountLastUpdate = 0;
        _collisionCandidateCacheHitCountLastUpdate = 0;
        ResetCollisionOverlapCache(geometryRevision);
    }

    private void ResetCollisionOverlapCache(ulong geometryRevision) {
        for (int entryIndex = 0; entryIndex < _collisionOverlapCacheEntryCount; entryIndex++) {
            _collisionOverlapCacheEntries[entryIndex].Clear();
        }
        _collisionOverlapCacheLookup.Clear();
        _collisionOverlapCacheEntryCount = 0;
        _collisionOverlapCacheMostRecentIndex = -1;
        _collisionOverlapCacheHasMostRecent = false;
        _collisionOverlapCacheGeometryRevision = geometryRevision;
        _collisionOverlapCacheBuildCountLastUpdate = 0;
        _collisionOverlapCacheHitCountLastUpdate = 0;
    }

    /// <summary>
    /// Clears the collision caches, their retained entries and the overlap scratch storage.
    /// </summary>
    private void ClearCollisionCandidateCacheStorage() {
        ResetCollisionCandidateCache(0, 0);
        _collisionOverlapScratch.Clear();
        foreach (CollisionCandidateCacheEntry entry in _collisionCandidateCacheEntries) {
            entry.Clear();
        }
        _collisionCandidateCacheEntries.Clear();
        foreach (CollisionOverlapCacheEntry entry in _collisionOverlapCacheEntries) {
            entry.Clear();
        }
        _collisionOverlapCacheEntries.Clear();
    }

    /// <summary>
    /// Turns a rect into an inclusive column range and grid-line range using floor. It fails when
    /// the grid size or column count is unknown. Example: grid X begin 100, width 80 and a rect
    /// spanning X 150 to 250 give columns 0 to 1.
    /// </summary>
    private bool TryGetCollisionCandidateQueryKey(
        GRect2 checkRect,
        int line,
        out CollisionCandidateQueryKey key) {
        key = default;
        if (_collisionMapColumnCountForFrame <= 0
            || _collisionGridSizeForFrame.X <= 0f || _collisionGridSizeForFrame.Y <= 0f) {
            return false;
        }

        GVector2 checkEnd = checkRect.Position + checkRect.Size;
        float minimumX = Mathf.Min(checkRect.Position.X, checkEnd.X);
        float maximumX = Mathf.Max(checkRect.Position.X, checkEnd.X);
        int startColumn = Mathf.FloorToInt((minimumX - _collisionGridBeginForFrame.X) / _collisionGridSizeForFrame.X);
        int endColumn = Mathf.FloorToInt((maximumX - _collisionGridBeginForFrame.X) / _collisionGridSizeForFrame.X);
        float minimumY = Mathf.Min(checkRect.Position.Y, checkEnd.Y);
        float maximumY = Mathf.Max(checkRect.Position.Y, checkEnd.Y);
        int startLine = Mathf.FloorToInt((minimumY - _collisionGridBeginForFrame.Y) / _collisionGridSizeForFrame.Y);
        int endLine = Mathf.FloorToInt((maximumY - _collisionGridBeginForFrame.Y) / _collisionGridSizeForFrame.Y);
        key = new CollisionCandidateQueryKey(
            startColumn, endColumn, line, startLine, endLine);
        // Empty/inverted ranges have no charged cache cost in the original script.
        return startColumn <= endColumn;
    }
}
