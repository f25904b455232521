using Godot;

/// <summary>
/// Frozen solid: the character stands still for time seconds, then stays chilled (IceSpeedDown)
/// for iceSpeedDownTime seconds. Airborne characters are only frozen with freezeAirborne.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffFrozen : TowerDefenseCharacterBuffConfig
{
    private static readonly Color FrozenColor = new(0.45f, 0.65f, 1f, 1f);

    [Export] public double time = 3.0;
    [Export] public double currentTime;
    [Export] public double iceSpeedDownTime = 10.0;
    [Export] public bool freezeAirborne;

    public override Color FrameMeshColorMultiplier => FrozenColor;

    public override void _Init()
    {
        key = "Frozen";
    }

    public override bool CanApplyTo(TowerDefenseCharacter target)
    {
        if (target.instance == null)
            return true;
        if ((target.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.FROZEN) != 0)
            return false;
        // A character off the ground (no GROND bit) is airborne.
        return freezeAirborne || (target.instance.maskFlags & (int)TowerDefenseEnum.ZOMBIE_CHARACTER_MASK.GROND) != 0;
    }

    public override bool Step(double delta)
    {
        currentTime += delta;
        character.timeScale = 0;
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta)
    {
        currentTime += delta;
        character.timeScale = 0;
    }

    public override void Exit()
    {
        if (iceSpeedDownTime > 0 && !character.isDestroy && !character.IsDie())
            character.BuffAdd(new TowerDefenseCharacterBuffIceSpeedDown { time = iceSpeedDownTime });
    }

    // Taken off early (thawed by heat): no chill follows.
    public override void Remove() { }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffFrozen frozen)
            return;
        time = Mathf.Max(time - currentTime, frozen.time);
        iceSpeedDownTime = Mathf.Max(iceSpeedDownTime, frozen.iceSpeedDownTime);
        currentTime = 0;
    }
}
