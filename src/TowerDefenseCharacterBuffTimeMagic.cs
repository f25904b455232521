/*
 * Buff that scales the character's time by timeScaleValue (half speed by default) for a set
 * duration and tints it light blue. Reapplying the buff restarts the countdown.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseCharacterBuffTimeMagic : TowerDefenseCharacterBuffConfig
{
    private static readonly Color TIME_MAGIC_COLOR = new Color(0.7f, 0.85f, 1f, 1f);
    
    [Export] public double timeScaleValue = 0.5;

    [Export] public double time = 5.0;

    [Export] public double currentTime = 0;

    public override Color FrameMeshColorMultiplier => TIME_MAGIC_COLOR;

    public override void _Init()
    {
        key = "TimeMagic";
    } 

    public override bool Step(double delta)
    {
        currentTime += delta;
        character.timeScale *= timeScaleValue;
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta)
    {
        Step(delta);
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffTimeMagic timeMagicConfig)
        {
            return;
        }

        timeScaleValue = timeMagicConfig.timeScaleValue;
        // Keeps the longer duration: if an active 5-second buff is refreshed with a 3-second
        // config, it still lasts 5 seconds from now, because currentTime restarts at 0.
        time = Mathf.Max(time, timeMagicConfig.time);
        currentTime = 0;
    }
}
