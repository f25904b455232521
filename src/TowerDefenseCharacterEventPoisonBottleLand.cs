/*
 * When a poison bottle lands, this spawns a poison mist item on the map cell under the landing
 * point, but only where this side holds gameplay authority. Every hook ignores its target (and
 * delta) and calls Run with the zombie camp. Run maps the position to a grid cell and scans the
 * characters overlapping that cell's rectangle. It then picks "ItemPoisonMist" if a living
 * opposing ground plant stands on exactly that cell, and "PoisonBottle" otherwise.
 */
using Godot;


[GlobalClass]
public partial class TowerDefenseCharacterEventPoisonBottleLand : TowerDefenseCharacterEventBase
{
    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(pos, TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE);
    }

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        Run(pos, TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE);
    }

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        Run(projectile.GlobalPosition, TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE);
    }

    /// <summary>
    /// 在毒瓶的投掷/命中终点创建一片毒雾。
    /// </summary>
    public override void ExecuteGroundProject(TowerDefenseProjectile projectile, Vector2 pos, Vector2I gridPos)
    {
        Run(pos, TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE);
    }

    /// <summary>
    /// Returns without spawning anything when this side lacks authority or the position falls
    /// outside the map grid.
    /// </summary>
    public static void Run(Vector2 pos, TowerDefenseEnum.CHARACTER_CAMP sourceCamp = TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
            return;

        TowerDefenseManager instance = TowerDefenseManager.Instance;
        Vector2I gridPos = instance.GetMapGridPos(pos);
        if (!instance.CheckMapGridPosIn(gridPos))
            return;

        // 只有这个格子对面方在场上时才启用互毒模式。
        var targets = new System.Collections.Generic.List<TowerDefenseCharacter>();
        // The query rectangle starts at the cell's position and spans one grid size, so it covers
        // this single cell.
        instance.characterRegistry.FillCharactersIntersectingRectList(new Rect2(instance.GetMapCellPos(gridPos), instance.GetMapGridSize()), targets, int.MinValue, false);
        bool coexist = false;
        foreach (TowerDefenseCharacter target in targets)
        {
            // The rect query can return units from neighbouring cells. A plant counts only if it
            // stands on this exact cell, belongs to another camp, is alive and has the ground mask
            // bit set.
            if (target is not TowerDefensePlant || target.camp == sourceCamp ||
                target.gridPos != gridPos || target.die || target.isDestroy ||
                (target.instance.maskFlags & (int)TowerDefenseEnum.CHARACTER_COLLISION_FLAGS.GROUND_CHARACTRE) == 0)
            {
                continue;
            }

            // One matching plant is enough to choose the mist variant, so the scan stops here.
            coexist = true;
            break;
        }

        TowerDefenseCellInstance mapCell = TowerDefenseManager.GetMapCell(gridPos);
        // The height is the cell's ground height at 0.5, or 0 if the cell instance is invalid. The
        // last argument is true only when the source camp is PLANT, so default calls pass false.
        TowerDefenseItemPoisonMist.Spawn(
            coexist ? "ItemPoisonMist" : "PoisonBottle",
            gridPos,
            IsInstanceValid(mapCell) ? mapCell.GetGroundHeight(0.5) : 0d,
            sourceCamp == TowerDefenseEnum.CHARACTER_CAMP.PLANT
        );
    }
}
