/*
 * Chills a character to half speed by halving its timeScale on each step until time elapses. A
 * character with the ICESPEEDDOWN immunity bit cannot receive it, and a repeat lengthens the chill
 * instead of stacking it.
 */
using Godot;

/// <summary>Chilled: the character acts at half speed for time seconds.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffIceSpeedDown : TowerDefenseCharacterBuffConfig
{
    private static readonly Color IceColor = new(0.5f, 0.7f, 1f, 1f);

    [Export] public double time = 10.0;
    [Export] public double currentTime;

    public override Color FrameMeshColorMultiplier => IceColor;

    public override void _Init()
    {
        key = "IceSpeedDown";
    }

    public override bool CanApplyTo(TowerDefenseCharacter target)
        => target.instance == null || (target.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.ICESPEEDDOWN) == 0;

    public override bool Step(double delta)
    {
        currentTime += delta;
        // Multiplies rather than assigns, so factors from other buffs in the same frame still
        // combine with this one.
        character.timeScale *= 0.5;
        return currentTime >= time;
    }

    /// <summary>
    /// Read-only clients run the same step, so the slowdown shows there too.
    /// </summary>
    public override void StepReadOnlyClient(double delta) => Step(delta);

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffIceSpeedDown ice)
            return;
        time = Mathf.Max(time - currentTime, ice.time);
        currentTime = 0;
    }
}
