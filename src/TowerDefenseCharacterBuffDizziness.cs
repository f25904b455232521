/*
 * Holds a character in place by setting its timeScale to zero on every step, on host and read-only
 * clients alike, until time has elapsed.
 */
using Godot;

/// <summary>Stunned: the character stands still for time seconds.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffDizziness : TowerDefenseCharacterBuffConfig
{
    [Export] public double time = 3.0;
    [Export] public double currentTime;

    public override void _Init()
    {
        key = "Dizziness";
    }

    public override bool Step(double delta)
    {
        currentTime += delta;
        character.timeScale = 0;
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta) => Step(delta);

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffDizziness dizziness)
            return;
        // Restarts the count with the longer of the time left and the new time; for example, a 3 s
        // stun with 2 s gone, refreshed by 3 s, runs 3 s more.
        time = Mathf.Max(time - currentTime, dizziness.time);
        currentTime = 0;
    }
}
