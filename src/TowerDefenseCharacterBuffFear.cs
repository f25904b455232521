/*
 * Frightens zombies for a set time. Apply checks gameplay authority, immunity and an optional
 * probability roll before adding a fresh buff. Enter checks immunity again, marks the zombie
 * frightened and attaches a sweat animation, whose parent RefreshSweatAnchor chooses. Step ends
 * the buff when time runs out or the target becomes immune. Exit, which Destroy and the read-only
 * client paths also use, frees the animation and clears the frightened state.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffFear : TowerDefenseCharacterBuffConfig
{
    /// <summary>
    /// Loaded on the first Enter and then shared by every fear buff.
    /// </summary>
    private static PackedScene _sweatScene;

    [Export] public double time = 5f;
    [Export] public double currentTime;
    private AdobeAnimateSpriteBase _sweat;

    public override Color FrameMeshColorMultiplier => new Color(0.59f,0.48f,0.92f,1f);

    public override void _Init()
    {
        key = "Fear";
    }

    internal static bool IsImmune(TowerDefenseCharacter target)
    {
        // Only valid, living, undestroyed zombies that are neither bosses nor effect or
        // hard-control immune can be feared.
        if (!GodotObject.IsInstanceValid(target)
            || target is not TowerDefenseZombie zombie
            || target.IsEffectImmune
            || target.IsBossCharacter || target.IsHardControlImmune || target.IsDie() || target.isDestroy)
        {
            return true;
        }

        if (zombie.IsOutsideReverseTravelBounds())
        {
            return true;
        }

        // Opt-out flags come from the live instance when it is valid, else from the config, else
        // none.
        var unUseBuffFlags = GodotObject.IsInstanceValid(target.instance)
            ? target.instance.unUseBuffFlags
            : target.config?.unUseBuffFlags ?? (int)TowerDefenseBuffFlag.none;
        return (unUseBuffFlags & (int)TowerDefenseBuffFlag.fear) != 0;
    }

    public override bool CanApplyTo(TowerDefenseCharacter target) => !IsImmune(target);

    public override TowerDefenseCharacterBuffConfig CreateRuntimeInstance()
    {
        return new TowerDefenseCharacterBuffFear
        {
            key = "Fear",
            time = time,
            currentTime = currentTime,
            refresh = refresh,
            canFliter = canFliter,
        };
    }
    public override void Enter()
    {
        if (IsImmune(character))
        {
            character.buff.DeleteBuff("Fear");
            return;
        }
        ((TowerDefenseZombie)character).SetFrightened(true);
        _sweatScene ??= GD.Load<PackedScene>("uid://du725emtjk3a5");
        _sweat = _sweatScene.Instantiate<AdobeAnimateSpriteBase>();
        RefreshSweatAnchor();
        _sweat.SetAnimation("Sweet", true);
    }

    internal void RefreshSweatAnchor()
    {
        if (!GodotObject.IsInstanceValid(_sweat)
            || character is not TowerDefenseZombie zombie)
        {
            return;
        }
        var lobbedButter = GodotObject.IsInstanceValid(zombie.ButterVisualSlot);
        var slotParent = lobbedButter
            ? zombie.ButterVisualSlot
            : (Node)zombie.sprite;
        // The butter slot is the parent when it is valid, otherwise the sprite. If the visual
        // already sits under that parent, nothing moves.
        if (_sweat.GetParent() == slotParent)
        {
            return;
        }
        if (lobbedButter)
        {
            zombie.ButterVisualSlot.Update();
        }
        var sweatTransform = zombie.GetLogicalGlobalTransform(zombie.transformPoint);
        // Places the sweat up and to the left of the chosen anchor, at (-15,-16) from the butter
        // slot or (-25,-30) from the sprite.
        sweatTransform.Origin = lobbedButter
            ? zombie.GetLogicalGlobalPosition(zombie.ButterVisualSlot)
                + new Vector2(-15f, -16f)
            : zombie.GetLogicalGlobalPosition(zombie.sprite) + new Vector2(-25f, -30f);
        if (_sweat.GetParent() != null)
        {
            zombie.DetachAnimatedStatusVisual(_sweat);
        }
        zombie.AttachAnimatedStatusVisual(_sweat, zombie.ButterVisualSlot, sweatTransform);
    }
    public override void EnterReadOnlyClient()
    {
        Enter();
    }
    public override void ExitReadOnlyClient()
    {
        Exit();
    }
    public override bool Step(double delta)
    {
        currentTime += delta;
        // Also ends early once the target stops being a valid fear target, for example when it
        // dies.
        return currentTime >= time || !CanApplyTo(character);
    }
    public override void StepReadOnlyClient(double delta)
    {
        Step(delta);
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        // The config is cast directly, so it must be a fear buff. The longer duration is kept:
        // with time 5 and 3 elapsed, 2 remains, so a new 5 wins and the timer restarts.
        time = Mathf.Max(time - currentTime, ((TowerDefenseCharacterBuffFear)config).time);
        currentTime = 0;
    }

    public override void Exit()
    {
        // The validity checks let Exit run after the visual or character is freed. Nulling _sweat
        // makes a second call skip the visual.
        if (GodotObject.IsInstanceValid(_sweat))
        {
            if (GodotObject.IsInstanceValid(character))
            {
                character.DetachAnimatedStatusVisual(_sweat);
            }
            _sweat.QueueFree();
            _sweat = null;
        }
        if (character is TowerDefenseZombie zombie && GodotObject.IsInstanceValid(zombie))
        {
            zombie.SetFrightened(false);
        }
    }

    public override void Destroy()
    {
        Exit();
    }

    public static void Apply(TowerDefenseCharacter target, double seconds, float probability = 1f)
    {
        // && binds tighter than ||, so the roll happens only when probability is below 1. With
        // 0.3, a roll of 0.5 skips the buff.
        if (!TowerDefenseManager.HasGameplayAuthority
            || IsImmune(target)
            || probability < 1f && GD.Randf() >= probability)
        {
            return;
        }
        target.BuffAdd(new TowerDefenseCharacterBuffFear { time = seconds });
    }
}
