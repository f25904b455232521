using Godot;

/// <summary>
/// Normal sun collectible.
/// </summary>
[GlobalClass]
public partial class TowerDefenseSun : TowerDefenseSunBase
{
    public override void _Ready()
    {
        base._Ready();
        // Subscribing here is what makes the plain sun expire when its timer runs out.
        dieDownTimer.Timeout += DieDown;
    }
}
