/*
 * Gives a timed haste buff to football-series zombies further along the same row when a projectile
 * hits a character or is blocked. The instance overrides pass their exported duration to the
 * static Run or RunBlocked. These scan the row through the manager's character registry, filter
 * the candidates, and hand each remaining one to AddSupportHaste. Both paths act only when the
 * manager reports gameplay authority. All grants share one buff key, and an existing haste's
 * stronger time scale is kept.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterEventFootballSupport : TowerDefenseCharacterEventBase
{
    /// <summary>
    /// Every grant uses this buff key, and AddSupportHaste reads it back to merge with an earlier
    /// haste.
    /// </summary>
    public const string HasteKey = "FootballSupportHaste";

    /// <summary>
    /// Haste duration passed to Run and RunBlocked, which the per-frame path scales by delta.
    /// </summary>
    [Export] public double time = 5.0;

    /// <summary>
    /// Time scale used only by the blocked-projectile path, since projectile hits pass a fixed 2.0.
    /// </summary>
    [Export] public double blockedTimeScaleValue = 1.5;

    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(pos, target, time);
    }

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        // Duration is scaled by the frame delta, so time 5.0 with delta 0.016 passes 0.08.
        Run(pos, target, time * delta);
    }

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        Run(projectile.GlobalPosition, target, time, projectile);
    }

    public override void ExecuteProjectBlocked(Vector2 position, Vector2I gridPos, TowerDefenseCharacter fireCharacter, TowerDefenseEnum.CHARACTER_CAMP camp)
    {
        RunBlocked(position, gridPos, fireCharacter, camp, time, blockedTimeScaleValue);
    }

    public static void Run(Vector2 pos, TowerDefenseCharacter target, double time = 5.0, TowerDefenseProjectile projectile = null)
    {
        // Without gameplay authority, no buff is granted.
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        // The projectile's camp, flags and firing character drive the filters below, and a
        // suppressed or blocked shot grants nothing.
        if (!GodotObject.IsInstanceValid(projectile) || projectile.suppressGameplay || projectile.blocked)
        {
            return;
        }
        if (!GodotObject.IsInstanceValid(target))
        {
            return;
        }

        // If the target blocks this projectile's damage and fire-method flags, the whole row
        // effect is cancelled.
        if (target.ProjectileEffectsBlocked(projectile.damageFlags, projectile.fireMethodFlags))
        {
            return;
        }

        // Only zombies strictly right of the target's logical X are boosted, so one at the same X
        // is skipped.
        var targetX = target.GetLogicalGlobalPosition().X;

        var chars = TowerDefenseManager.Instance.characterRegistry.GetCharactersForLineList(target.gridPos.Y);
        foreach (var character in chars)
        {
            if (!GodotObject.IsInstanceValid(character))
            {
                continue;
            }
            if (!(character is TowerDefenseZombie))
            {
                continue;
            }
            if (character == projectile.fireCharacter)
            {
                continue;
            }
            if (character.isDestroy || character.die || character.nearDie || !character.inGame)
            {
                continue;
            }
            if (character.IsEffectImmune)
            {
                continue;
            }
            // Allies are matched on the projectile's camp, not the target's.
            if (character.camp != projectile.camp)
            {
                continue;
            }
            if (!character.instance.IsFootballSeries)
            {
                continue;
            }
            if (character.GetLogicalGlobalPosition().X <= targetX)
            {
                continue;
            }
            // Projectile hits always use scale 2.0.
            AddSupportHaste(character, time, 2.0);
        }
    }

    public static void RunBlocked(Vector2 pos, Vector2I gridPos, TowerDefenseCharacter fireCharacter, TowerDefenseEnum.CHARACTER_CAMP camp, double time = 5.0, double timeScaleValue = 1.5)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        // There is no target here, so the row and X threshold come from the block position and
        // grid cell.
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
        {
            return;
        }

        var chars = TowerDefenseManager.Instance.characterRegistry.GetCharactersForLineList(gridPos.Y);
        foreach (var character in chars)
        {
            if (!GodotObject.IsInstanceValid(character))
            {
                continue;
            }
            if (!(character is TowerDefenseZombie))
            {
                continue;
            }
            if (character == fireCharacter)
            {
                continue;
            }
            if (character.isDestroy || character.die || character.nearDie || !character.inGame)
            {
                continue;
            }
            if (character.IsEffectImmune)
            {
                continue;
            }
            if (character.camp != camp)
            {
                continue;
            }
            if (!character.instance.IsFootballSeries)
            {
                continue;
            }
            if (character.GetLogicalGlobalPosition().X <= pos.X)
            {
                continue;
            }
            AddSupportHaste(character, time, timeScaleValue);
        }
    }

    private static void AddSupportHaste(TowerDefenseCharacter character, double time, double timeScaleValue)
    {
        // The larger scale is kept, so an existing 2.0 with a blocked 1.5 gives a new buff of 2.0.
        if (character.BuffGet(HasteKey) is TowerDefenseCharacterBuffOverallHaste existingHaste)
        {
            timeScaleValue = Mathf.Max(existingHaste.timeScaleValue, timeScaleValue);
        }

        // The duration is always this call's time and is not combined with the existing buff's.
        character.BuffAdd(new TowerDefenseCharacterBuffOverallHaste
        {
            key = HasteKey,
            timeScaleValue = timeScaleValue,
            time = time
        });
    }
}
