using Godot;

/// <summary>
/// Gives a character a CannonComponent: its projectile, muzzle offset, reload times and clip.
/// </summary>
[GlobalClass, Tool]
public partial class CannonComponentDefinition : CharacterComponentDefinition
{
    [Export] public TowerDefenseProjectileCreateData projectile;
    [Export] public Vector2 fireOffset = new(0, -60);
    [Export] public float restTime = 30f;
    // Loading time after planting.
    [Export] public float startRestTime = 30f;
    [Export] public bool autoAttack;
    [Export] public string fireClip = "Shoot";

    public override CharacterComponentRuntime CreateRuntime() => new CannonComponent();
}
