using Godot;

/// <summary>
/// One weighted choice of a FireComponentProjectileWeight.
/// </summary>
[GlobalClass]
public partial class FireComponentProjectileWeightItem : Resource
{
    [Export] public int weight = 1;
    [Export] public FireComponentProjectileBase projectileResource;
}
