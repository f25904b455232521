using Godot;

/// <summary>Cherry mist on a character: a timed status (tinted) that the mist sets or refreshes.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffCherry : TowerDefenseCharacterBuffConfig
{
    private static readonly Color CherryColor = new(1f, 0.6f, 0.7f, 1f);

    [Export] public double time = 3.0;
    [Export] public double currentTime;

    public override Color FrameMeshColorMultiplier => CherryColor;

    public override void _Init()
    {
        key = "Cherry";
    }

    public override bool Step(double delta)
    {
        currentTime += delta;
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta) => currentTime += delta;

    // Reached only when the mist takes the longest timer: the longer of what is left and the new time.
    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffCherry cherry)
            return;
        time = Mathf.Max(time - currentTime, cherry.time);
        currentTime = 0;
    }
}
