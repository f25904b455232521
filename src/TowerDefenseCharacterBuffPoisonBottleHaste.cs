/*
 * A haste buff that speeds a character up by multiplying its timeScale by timeScaleValue (1.25 by
 * default) on every step. It ends once the character is dying or dead, or once its duration runs
 * out, where a duration of -1 means it never expires. Effect-immune characters drop it as soon as
 * it enters, and reapplying it merges the new settings into the running instance.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffPoisonBottleHaste : TowerDefenseCharacterBuffConfig
{
    public const double HasteTimeScale = 1.25;

    [Export] public double timeScaleValue = HasteTimeScale;
    [Export] public double time = -1;
    [Export] public double currentTime;

    public override bool AffectsHologram => true;

    public override void _Init()
    {
        key = "PoisonBottleHaste";
    }

    public override void Enter()
    {
        if (character.IsEffectImmune)
        {
            character.BuffDelete(key);
            return;
        }
    }

    public override bool Step(double delta)
    {
        currentTime += delta;

        if (character.nearDie || character.die)
        {
            return true;
        }

        if (time != -1 && currentTime >= time)
        {
            return true;
        }

        // Scaling happens only on steps where the buff is still active, because the exit checks
        // above return first.
        character.timeScale *= timeScaleValue;
        return false;
    }

    public override void StepReadOnlyClient(double delta)
    {
        // The read-only client runs the same logic, so its characters speed up too.
        Step(delta);
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffPoisonBottleHaste poisonBottleHaste)
        {
            return;
        }

        timeScaleValue = poisonBottleHaste.timeScaleValue;
        // Either side being unlimited keeps it unlimited; otherwise the longer of the time left
        // and the new duration wins, e.g. time 4, currentTime 1, new time 2 gives 3.
        time = time == -1 || poisonBottleHaste.time == -1
            ? -1
            : Mathf.Max(time - currentTime, poisonBottleHaste.time);
        currentTime = 0;
    }
}
