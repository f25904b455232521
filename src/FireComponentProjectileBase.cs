using Godot;

/// <summary>
/// What one fire check shoots: the projectile data of the next shot, drawn with the volley's
/// random generator so a seeded volley repeats.
/// </summary>
[GlobalClass]
public abstract partial class FireComponentProjectileBase : Resource
{
    public abstract TowerDefenseProjectileCreateData GetProjectile(RandomNumberGenerator rand);
}
