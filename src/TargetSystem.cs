/*
 * Answers battle target queries by scanning the character registry's clean list, or a list the
 * caller passes, through one shared filter, IsTarget, and then narrowing the result by rectangle
 * overlap, projectile point or distance. Rectangle queries go through FromRect and list queries
 * through FromArray. Nearest picks run Nearest or Sorted over those results with one of two
 * distance measures. The nearest-from-rectangle pick can be replaced by mod handlers at the
 * TargetSelection point. Every registry scan reads the registry given to the two-argument
 * constructor, and HasTrackTarget also reads the manager's left ground edge.
 */
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;
using static TowerDefenseEnum;

/// <summary>
/// Target queries of the battle, answered from the character registry: a target is a live,
/// hittable character of another camp.
/// </summary>
public partial class TargetSystem : Node
{
    /// <summary>
    /// Source for every scan that is not handed a list; it stays null when the parameterless
    /// constructor is used, and the registry scans read it.
    /// </summary>
    private readonly TowerDefenseBattleCharacterRegistry _registry;
    /// <summary>
    /// Only HasTrackTarget reads it, for the grid's left ground edge.
    /// </summary>
    private readonly TowerDefenseManager _manager;

    public TargetSystem() { }

    public TargetSystem(TowerDefenseBattleCharacterRegistry registry, TowerDefenseManager manager)
    {
        _registry = registry;
        _manager = manager;
    }

    /// <summary>
    /// The filter every query uses except GetProjectileTargetNearest, which checks the same fields
    /// itself so that characters without a hit box can still be kept as fallbacks. line is compared
    /// only when checkLine is set. collisionFlags -1 skips the mask test; otherwise any shared bit
    /// passes. For example, maskFlags 0b0110 with flags 0b0010 gives 0b0010, a target, while flags
    /// 0b1000 gives 0, not a target.
    /// </summary>
    private static bool IsTarget(TowerDefenseCharacter candidate, CHARACTER_CAMP camp, int line, bool checkLine, bool filterGravestone, bool filterVase = false, int collisionFlags = -1)
    {
        return IsInstanceValid(candidate)
            && !candidate.die && !candidate.nearDie && !candidate.isDestroy
            && candidate.camp != camp
            && candidate.IsHitBoxEnabled
            && (!checkLine || candidate.gridPos.Y == line)
            && (!filterGravestone || candidate is not TowerDefenseGravestone)
            && (!filterVase || !candidate.IsInGroup("Vase"))
            && (collisionFlags == -1 || (candidate.instance.maskFlags & collisionFlags) != 0);
    }

    /// <summary>
    /// First the filter, then overlap between rect and each candidate's world hit box; the result
    /// is a new list in registry order.
    /// </summary>
    private List<TowerDefenseCharacter> FromRect(Rect2 rect, CHARACTER_CAMP camp, int line, bool checkLine, bool filterGravestone, bool filterVase, int collisionFlags = -1)
    {
        var result = new List<TowerDefenseCharacter>();
        foreach (var c in _registry.GetCleanCharactersList())
        {
            if (IsTarget(c, camp, line, checkLine, filterGravestone, filterVase, collisionFlags) && AabbShapeUtil.Intersects(rect, c.WorldHitRect)) result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// Filters the caller's list into a new list and leaves the original untouched; the vase filter
    /// is never applied on this path.
    /// </summary>
    private static List<TowerDefenseCharacter> FromArray(List<TowerDefenseCharacter> array, CHARACTER_CAMP camp, int line, bool checkLine, bool filterGravestone, int collisionFlags = -1)
    {
        var result = new List<TowerDefenseCharacter>();
        foreach (var c in array)
        {
            if (IsTarget(c, camp, line, checkLine, filterGravestone, false, collisionFlags)) result.Add(c);
        }
        return result;
    }

    /// <summary>
    /// POSITION compares straight-line distance; every other method the distance along the lane.
    /// </summary>
    private static float Distance(Vector2 from, TowerDefenseCharacter c, TARGET_NEAR_METHOD method)
    {
        Vector2 to = c.GetLogicalGlobalPosition();
        // POSITION uses the squared distance, which keeps the order of true distances without
        // taking a square root. From (0,0) to (3,4) it gives 25, where the lane measure gives 3.
        // Values from the two measures are only ever compared within a single call.
        return method == TARGET_NEAR_METHOD.POSITION ? from.DistanceSquaredTo(to) : Mathf.Abs(to.X - from.X);
    }

    private static TowerDefenseCharacter Nearest(IEnumerable<TowerDefenseCharacter> candidates, Vector2 from, TARGET_NEAR_METHOD method)
    {
        TowerDefenseCharacter best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (var c in candidates)
        {
            float distance = Distance(from, c, method);
            // Strict less-than keeps the first of several equally near candidates; an empty input
            // returns null.
            if (distance < bestDistance) { bestDistance = distance; best = c; }
        }
        return best;
    }

    private static List<TowerDefenseCharacter> Sorted(List<TowerDefenseCharacter> list, Vector2 from, TARGET_NEAR_METHOD method)
    {
        // Sorts in place and returns the same list; callers pass a list fresh from FromArray, so
        // the registry's own list keeps its order.
        list.Sort((a, b) => Distance(from, a, method).CompareTo(Distance(from, b, method)));
        return list;
    }

    /// <summary>Mods may pick another of the candidates, or none.</summary>
    public TowerDefenseCharacter GetCharacterTargetNearestFromRect(TowerDefenseCharacter character, Rect2 checkRect, TARGET_NEAR_METHOD method, bool fliterGravestone)
    {
        // The row is passed but checkLine is false, so a character in any row inside checkRect
        // counts.
        var candidates = FromRect(checkRect, character.camp, character.gridPos.Y, false, fliterGravestone, false);
        var nearest = Nearest(candidates, character.GetLogicalGlobalPosition(), method);
        // With no handler registered, the plain nearest pick stands and no handles are built.
        if (!ValriLioExtensions.HasHandlers(ValriLioCharacterPoints.TargetSelection.Id)) return nearest;
        var handles = candidates.ConvertAll(ValriLioCharacters.GetHandle);
        // Handlers receive the picking character, every candidate and the default pick, all as
        // handles.
        var original = new ValriLioTargetSelection(ValriLioCharacters.GetHandle(character), handles, ValriLioCharacters.GetHandle(nearest));
        var selected = ValriLioExtensions.Modify(ValriLioCharacterPoints.TargetSelection, original).Selected;
        // There are three outcomes: if the default pick is kept, nearest is returned; if the
        // default handle is returned, the result is null, meaning no target; any other handle is
        // mapped back to its character by its index in handles, which lines up with candidates
        // because ConvertAll keeps the order.
        return selected == original.Selected ? nearest : selected == default ? null : candidates[handles.IndexOf(selected)];
    }

    /// <summary>
    /// Here checkLine limits the targets to the character's own row.
    /// </summary>
    public List<TowerDefenseCharacter> GetCharacterTargetFromRect(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine, bool fliterGraveStone, bool fliterVase) =>
        FromRect(checkRect, character.camp, character.gridPos.Y, checkLine, fliterGraveStone, fliterVase);

    /// <summary>
    /// Gives the same result as GetCharacterTargetFromRect under a second name.
    /// </summary>
    public List<TowerDefenseCharacter> GetCharacterTargetFromRectList(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine, bool fliterGraveStone, bool fliterVase) =>
        GetCharacterTargetFromRect(character, checkRect, checkLine, fliterGraveStone, fliterVase);

    public bool GetCharacterHasTargetFromRect(TowerDefenseCharacter character, Rect2 checkRect, bool checkLine, bool fliterGraveStone, bool fliterVase)
    {
        // Runs the same test as FromRect but stops at the first match instead of building a list.
        foreach (var c in _registry.GetCleanCharactersList())
        {
            if (IsTarget(c, character.camp, character.gridPos.Y, checkLine, fliterGraveStone, fliterVase) && AabbShapeUtil.Intersects(checkRect, c.WorldHitRect)) return true;
        }
        return false;
    }

    public List<TowerDefenseCharacter> GetCharacterTargetFromArray(TowerDefenseCharacter character, List<TowerDefenseCharacter> array, bool checkLine, bool fliterGraveStone) =>
        FromArray(array, character.camp, character.gridPos.Y, checkLine, fliterGraveStone);

    /// <summary>
    /// Differs from GetCharacterTargetFromArray only by the mask test; -1 there means no mask
    /// filter.
    /// </summary>
    public List<TowerDefenseCharacter> GetCharacterTargetFromArrayWithCollisionFlags(TowerDefenseCharacter character, int collisionFlags, List<TowerDefenseCharacter> array, bool checkLine, bool fliterGraveStone) =>
        FromArray(array, character.camp, character.gridPos.Y, checkLine, fliterGraveStone, collisionFlags);

    /// <summary>
    /// The area is reduced to its world rectangle, so this is a plain rectangle query.
    /// </summary>
    public List<TowerDefenseCharacter> GetCharacterTargetFromArea(TowerDefenseCharacter character, AabbArea2D checkArea, bool checkLine, bool fliterGraveStone, bool fliterVase) =>
        FromRect(AabbShapeUtil.ComputeAreaWorldRect(checkArea), character.camp, character.gridPos.Y, checkLine, fliterGraveStone, fliterVase);

    public List<TowerDefenseCharacter> GetCharacterTargetFromAreaList(TowerDefenseCharacter character, AabbArea2D checkArea, bool checkLine, bool fliterGraveStone, bool fliterVase) =>
        GetCharacterTargetFromArea(character, checkArea, checkLine, fliterGraveStone, fliterVase);

    /// <summary>
    /// Goes through the rectangle pick, so mod handlers apply here as well.
    /// </summary>
    public TowerDefenseCharacter GetCharacterTargetNearestFromArea(TowerDefenseCharacter character, AabbArea2D checkArea, TARGET_NEAR_METHOD method, bool fliterGravestone) =>
        GetCharacterTargetNearestFromRect(character, AabbShapeUtil.ComputeAreaWorldRect(checkArea), method, fliterGravestone);

    /// <summary>
    /// A zombie that a tracking shot may chase: between the grid's left edge and groundRight and
    /// matching the collection flags; gargantuars only when allowed.
    /// </summary>
    public bool HasTrackTarget(TowerDefenseCharacter parent, int collectionFlag, bool canTargetGargantuar, float groundRight)
    {
        foreach (var c in _registry.GetCleanCharactersList())
        {
            // Only zombies count, and gravestones are filtered; the row is ignored, so the 0
            // passed as line has no effect.
            if (c is not TowerDefenseZombie || !IsTarget(c, parent.camp, 0, false, true, false, collectionFlag)) continue;
            // A physique of HUGE or GIANT is skipped unless canTargetGargantuar is set.
            if (!canTargetGargantuar && c.instance.zombiePhysique is ZOMBIE_PHYSIQUE.HUGE or ZOMBIE_PHYSIQUE.GIANT) continue;
            float x = c.GetLogicalGlobalPosition().X;
            // Both ends are inclusive, and the test uses the logical position rather than the hit
            // box; the first zombie inside ends the scan.
            if (x >= _manager.GetMapGroundLeft() && x <= groundRight) return true;
        }
        return false;
    }

    /// <summary>
    /// A point test, not an overlap: Abs turns a rect with negative size into its positive form,
    /// and Grow(0.5f) widens it by half a unit on each side so a projectile lying on the edge still
    /// counts.
    /// </summary>
    private static bool Hits(TowerDefenseProjectile projectile, TowerDefenseCharacter c) => c.WorldHitRect.Abs().Grow(0.5f).HasPoint(projectile.GlobalPosition);

    public List<TowerDefenseCharacter> GetProjectileTarget(TowerDefenseProjectile projectile, bool checkLine, bool fliterGraveStone) =>
        GetProjectileTargetFromArray(projectile, _registry.GetCleanCharactersList(), checkLine, fliterGraveStone);

    public List<TowerDefenseCharacter> GetProjectileTargetList(TowerDefenseProjectile projectile, bool checkLine, bool fliterGraveStone) =>
        GetProjectileTarget(projectile, checkLine, fliterGraveStone);

    public List<TowerDefenseCharacter> GetProjectileTargetFromArray(TowerDefenseProjectile projectile, List<TowerDefenseCharacter> array, bool checkLine, bool fliterGraveStone)
    {
        var result = new List<TowerDefenseCharacter>();
        // The projectile's own camp, row and collisionFlags drive the filter, and Hits then keeps
        // the characters whose box holds the projectile's point.
        foreach (var c in FromArray(array, projectile.camp, projectile.gridPos.Y, checkLine, fliterGraveStone, projectile.collisionFlags))
        {
            if (Hits(projectile, c)) result.Add(c);
        }
        return result;
    }

    public List<TowerDefenseCharacter> GetProjectileTargetFromArea(TowerDefenseProjectile projectile, AabbArea2D checkArea, bool checkLine, bool fliterGraveStone) =>
        FromRect(AabbShapeUtil.ComputeAreaWorldRect(checkArea), projectile.camp, projectile.gridPos.Y, checkLine, fliterGraveStone, false, projectile.collisionFlags);

    /// <summary>
    /// Builds the full list only to test whether it holds anything.
    /// </summary>
    public bool GetProjectileHasTarget(TowerDefenseProjectile projectile, bool checkLine, bool fliterGraveStone) =>
        GetProjectileTarget(projectile, checkLine, fliterGraveStone).Count > 0;

    public bool GetProjectileHasTargetFromArray(TowerDefenseProjectile projectile, List<TowerDefenseCharacter> array, bool checkLine, bool fliterGraveStone) =>
        GetProjectileTargetFromArray(projectile, array, checkLine, fliterGraveStone).Count > 0;

    public bool GetProjectileHasTargetFromArea(TowerDefenseProjectile projectile, AabbArea2D checkArea, bool checkLine, bool fliterGraveStone) =>
        GetProjectileTargetFromArea(projectile, checkArea, checkLine, fliterGraveStone).Count > 0;

    /// <summary>
    /// This overload scans the whole registry and has no disabled-target fallback, so characters
    /// without a hit box are never chosen.
    /// </summary>
    public TowerDefenseCharacter GetProjectileTargetNearest(TowerDefenseProjectile projectile, int collisionFlags, bool fliterGravestone) =>
        GetProjectileTargetNearest(projectile.GlobalPosition, projectile.gridPos, collisionFlags, projectile.camp, projectile.speed, fliterGravestone, ulong.MaxValue, false);

    /// <summary>
    /// Nearest target by distance; with deprioritizeDisabledTargets, targets without a hit box
    /// are taken only when nothing else is left. speed and physicsFrame do not change the pick.
    /// </summary>
    public TowerDefenseCharacter GetProjectileTargetNearest(Vector2 pos, Vector2I gridPos, int collisionFlags, CHARACTER_CAMP camp, double speed, bool fliterGravestone, ulong physicsFrame, bool deprioritizeDisabledTargets)
    {
        TowerDefenseCharacter best = null, fallback = null;
        float bestDistance = float.PositiveInfinity, fallbackDistance = float.PositiveInfinity;
        foreach (var c in _registry.GetCleanCharactersList())
        {
            // The same checks as IsTarget except the hit box one, which decides below whether a
            // character counts as best or as fallback.
            if (!IsInstanceValid(c) || c.die || c.nearDie || c.isDestroy || c.camp == camp) continue;
            if ((fliterGravestone && c is TowerDefenseGravestone) || (collisionFlags != -1 && (c.instance.maskFlags & collisionFlags) == 0)) continue;
            float distance = pos.DistanceSquaredTo(c.GetLogicalGlobalPosition());
            if (!c.IsHitBoxEnabled)
            {
                // Without deprioritizeDisabledTargets, such a character is skipped outright.
                if (deprioritizeDisabledTargets && distance < fallbackDistance) { fallbackDistance = distance; fallback = c; }
                continue;
            }
            if (distance < bestDistance) { bestDistance = distance; best = c; }
        }
        // The fallback is returned only when no character with a hit box qualified; for example,
        // an enabled target at squared distance 900 beats a disabled one at 100.
        return best ?? fallback;
    }

    /// <summary>
    /// All targets, sorted nearest first by method; checkLine limits them to the projectile's row.
    /// </summary>
    public List<TowerDefenseCharacter> GetProjectileTargetNear(TowerDefenseProjectile projectile, int collisionFlags, TARGET_NEAR_METHOD method, bool checkLine, bool fliterGravestone) =>
        Sorted(FromArray(_registry.GetCleanCharactersList(), projectile.camp, projectile.gridPos.Y, checkLine, fliterGravestone, collisionFlags), projectile.GlobalPosition, method);

    public List<TowerDefenseCharacter> GetProjectileTargetNearProjectile(TowerDefenseProjectile projectile, int collisionFlags, TARGET_NEAR_METHOD method, bool checkLine, bool fliterGravestone) =>
        GetProjectileTargetNear(projectile, collisionFlags, method, checkLine, fliterGravestone);

    public TowerDefenseCharacter GetProjectileTargetNearestProjectile(TowerDefenseProjectile projectile, int collisionFlags, TARGET_NEAR_METHOD method, bool fliterGravestone)
    {
        // The row is ignored; the first entry of the sorted list is the nearest, and the result is
        // null when the list is empty.
        var near = GetProjectileTargetNear(projectile, collisionFlags, method, false, fliterGravestone);
        return near.Count > 0 ? near[0] : null;
    }

    /// <summary>
    /// Starts from a position rather than a projectile; the 0 passed as line has no effect because
    /// checkLine is false.
    /// </summary>
    public TowerDefenseCharacter GetProjectileInitialTrackTarget(Vector2 projectilePos, int collisionFlags, CHARACTER_CAMP camp, TARGET_NEAR_METHOD method, bool fliterGravestone) =>
        Nearest(FromArray(_registry.GetCleanCharactersList(), camp, 0, false, fliterGravestone, collisionFlags), projectilePos, method);
}
