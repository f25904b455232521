/*
 * Applies the purify effect to a character reached by any event path, and finds the character
 * placed by planting a packet on a grid cell. Run suppresses the target's deathrattles while it
 * asks the target's cell to begin purifying, and destroys the target outright when the cell
 * refuses.
 */
using Godot;
using static Global;

/// <summary>
///     清除植物预卡特效.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterEventPurify : TowerDefenseCharacterEventBase
{
    /// <summary>
    /// Instant, damage-over-time and projectile hits all purify the same way; position, delta and
    /// projectile are ignored.
    /// </summary>
    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(target);
    }

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        Run(target);
    }

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        Run(target);
    }

    public override void Init(Godot.Collections.Dictionary valueDictionary)
    {
    }

    /// <summary>
    /// Value stays empty because Init reads nothing.
    /// </summary>
    public override Godot.Collections.Dictionary Export()
    {
        return new Godot.Collections.Dictionary
        {
            { "EventName", "Purify" },
            { "Value", new Godot.Collections.Dictionary() }
        };
    }

    public static void Run(TowerDefenseCharacter target)
    {
        // Bosses, invincible, effect-immune, maskless or non-collectable characters are left
        // untouched.
        if (!GodotObject.IsInstanceValid(target) || !GodotObject.IsInstanceValid(target.instance) ||
            target is TowerDefenseZombie { instance.zombiePhysique: TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS } ||
            target.instance.invincible || target.IsEffectImmune || target.instance.maskFlags == 0 ||
            !target.instance.canBeCollection)
            return;
        var cell = target.cell;
        var suppressDeathrattles = target.suppressDeathrattles;
        target.suppressDeathrattles = true;
        // When the cell exists but refuses to begin purifying, the target is removed with
        // deathrattles suppressed; a missing cell skips this check.
        if (GodotObject.IsInstanceValid(cell) && !cell.TryBeginPurify())
        {
            target.Destroy();
            return;
        }

        target.Purify();
        // If Purify destroyed the target, the saved flag is not restored and the cell is not
        // touched.
        if (!GodotObject.IsInstanceValid(target) || target.isDestroy) return;
        target.suppressDeathrattles = suppressDeathrattles;
        if (GodotObject.IsInstanceValid(cell)) cell.CancelPurify();
    }

    public static TowerDefenseCharacter PlantPurifyTarget(TowerDefensePacketConfig packetConfig, Vector2I gridPos)
    {
        if (!GodotObject.IsInstanceValid(packetConfig))
            return null;
        var cellInstance = TowerDefenseManager.GetMapCell(gridPos);
        if (!GodotObject.IsInstanceValid(cellInstance))
            return null;
        // The check with second argument false is tried first, the true variant only as a
        // fallback, and Plant learns through its third argument whether that fallback was needed.
        var canPlant = cellInstance.CanPacketPlant(packetConfig, false, false, true);
        if (!canPlant && !cellInstance.CanPacketPlant(packetConfig, true, false, true))
            return null;
        return packetConfig.Plant(gridPos, true, !canPlant);
    }
}
