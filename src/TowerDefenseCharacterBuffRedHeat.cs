using Godot;

/// <summary>Red heat after a fire blast: for time seconds the character glows red and thaws from ice.</summary>
[GlobalClass]
public partial class TowerDefenseCharacterBuffRedHeat : TowerDefenseCharacterBuffConfig
{
    private static readonly Color RedHeatColor = new(1f, 0.55f, 0.45f, 1f);

    [Export] public double time = 15.0;
    [Export] public double currentTime;

    public override Color FrameMeshColorMultiplier => RedHeatColor;

    public override void _Init()
    {
        key = "RedHeat";
    }

    public override bool Step(double delta)
    {
        currentTime += delta;
        // Heat keeps freezing off while it lasts.
        character.buff?.DeleteBuff("Frozen");
        character.buff?.DeleteBuff("IceSpeedDown");
        return currentTime >= time;
    }

    public override void StepReadOnlyClient(double delta) => currentTime += delta;

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is TowerDefenseCharacterBuffRedHeat heat)
            time = Mathf.Max(time - currentTime, heat.time);
        currentTime = 0;
    }
}
