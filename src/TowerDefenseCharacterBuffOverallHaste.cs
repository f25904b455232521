using Godot;

/// <summary>Haste: everything the character does runs timeScaleValue times faster for time seconds.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffOverallHaste : TowerDefenseCharacterBuffConfig
{
    [Export] public double timeScaleValue = 2.0;
    [Export] public double time = 5.0;
    [Export] public double currentTime;
    // A refresh adds its time to what is left instead of restarting the count.
    [Export] public bool stackTime;

    public override void _Init()
    {
        key = "OverallHaste";
    }

    public override bool Step(double delta)
    {
        currentTime += delta;
        character.timeScale *= timeScaleValue;
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta) => Step(delta);

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffOverallHaste haste)
            return;
        // The callers pick the rate (they keep the higher one); the duration comes from the new haste.
        timeScaleValue = haste.timeScaleValue;
        time = haste.stackTime ? time - currentTime + haste.time : haste.time;
        currentTime = 0;
    }
}
