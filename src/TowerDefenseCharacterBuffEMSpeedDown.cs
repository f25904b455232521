/*
 * Slows a character unless it has the IceSpeedDown or Frozen buff. Entering sets the character's
 * emSpeedDown flag, each step halves its timeScale and advances a timer, and exiting clears the
 * flag. Read-only clients skip the entry checks but run the same step.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffEMSpeedDown : TowerDefenseCharacterBuffConfig
{
    [Export] public double time = 0.35;
    [Export] public double currentTime;
    public override void _Init()
    {
        key = "EMSpeedDown";
    }
    public override void Enter()
    {
        // Removes itself at once when the character's instance flags opt out of this buff.
        if ((character.instance.unUseBuffFlags & (int)TowerDefenseBuffFlag.emSpeedDown) != 0)
        {
            character.buff.DeleteBuff(key);
            return;
        }
        // Does not apply on top of ice slowing or freezing, and for the same reason Step reports
        // done as soon as either appears.
        if (character.buff.BuffHas("IceSpeedDown") || character.buff.BuffHas("Frozen"))
        {
            character.buff.DeleteBuff(key);
            return;
        }

        character.emSpeedDown = true;
    }
    public override void EnterReadOnlyClient()
    {
        character.emSpeedDown = true;
    }
    public override bool Step(double delta)
    {
        if (character.buff.BuffHas("IceSpeedDown") || character.buff.BuffHas("Frozen"))
        {
            return true;
        }
        currentTime += delta;

        character.timeScale *= 0.5f;
        return currentTime >= time;
    }
    public override void StepReadOnlyClient(double delta)
    {
        Step(delta);
    }
    public override void Exit()
    {
        character.emSpeedDown = false;
    }
    public override void ExitReadOnlyClient()
    {
        character.emSpeedDown = false;
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        var configtime = (config as TowerDefenseCharacterBuffEMSpeedDown)?.time ?? 0.35;
        // Keeps the longer of the remaining and the new duration. With time 0.35 and 0.2 elapsed,
        // 0.15 remains, so a new 0.35 wins. A config of another type falls back to 0.35.
        time = Mathf.Max(time - currentTime, configtime);
        currentTime = 0;
    }
}
