using Godot;

/// <summary>
/// One shot of a FireComponent volley: what it fires, from where (local to the body, mirrored
/// with it) and how fast.
/// </summary>
[GlobalClass]
public partial class FireComponentCheck : Resource
{
    [Export] public FireComponentProjectileBase projectile;
    [Export] public Vector2 fireOffset = new(20, -40);
    [Export] public Vector2 velocity = new(300, 0);
}
