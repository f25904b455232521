/*
 * A poison buff that deals 20 damage every 1.5 seconds until its duration runs out (15 seconds by
 * default, so 10 ticks) and tints the character's mesh. Characters whose unUseBuffFlags include
 * POISONING drop it on entry. Only Step deals damage; the read-only client just advances the
 * clock. Reapplying it extends the duration without resetting the tick rhythm.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffPoisoning : TowerDefenseCharacterBuffConfig
{
    private const double TickInterval = 1.5;
    private const double TickDamage = 20;
    private const double TimeEpsilon = 0.000000001;
    private static readonly Color POISONING_COLOR = new(0.35f, 1, 0);

    [Export] public double time = 15;
    [Export] public double currentTime;
    [Export] public double timer;

    public override bool HasPendingDamage => true;

    public override Color FrameMeshColorMultiplier => POISONING_COLOR;

    public override void _Init()
    {
        key = "Poisoning";
    }

    public override void Enter()
    {
        if ((character.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.POISONING) != 0)
        {
            character.buff.DeleteBuff("Poisoning");
            return;
        }
    }

    public override bool Step(double delta)
    {
        if (character.instance.die)
        {
            return true;
        }

        currentTime += delta;

        // Clamping to the duration stops ticks from going past it, and the loop catches up when a
        // large delta covers several ticks, e.g. timer 0 and delta 3.2 give two hits and leave
        // timer at 3.0.
        var elapsedTickTime = Mathf.Min(currentTime, time);
        // The epsilon lets a tick that lands exactly on the duration still fire despite
        // accumulated floating-point error.
        while (!character.instance.die && elapsedTickTime + TimeEpsilon >= timer + TickInterval)
        {
            timer += TickInterval;
            character.instance.DealHurt(TickDamage, true, default(Vector2), true);
            if (character.showHealthComponent?.IsReleased == false)
            {
                character.showHealthComponent.MarkDirty();
            }
        }

        return currentTime + TimeEpsilon >= time;
    }

    public override void StepReadOnlyClient(double delta)
    {
        if (character.instance.die)
        {
            return;
        }

        currentTime += delta;
    }

    public override void Exit()
    {
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffPoisoning poisoning)
        {
            return;
        }

        time = Mathf.Max(time - currentTime, poisoning.time);
        // The timer is shifted along with the clock so the next tick keeps its timing, e.g.
        // currentTime 2.0 and timer 1.5 become 0 and -0.5, so the next hit comes 1.0 later.
        timer -= currentTime;
        currentTime = 0;
    }
}
