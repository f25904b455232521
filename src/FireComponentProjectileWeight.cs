using Godot;
using Godot.Collections;

/// <summary>
/// A fire entry that picks one of its entries per shot, each as often as its weight says.
/// </summary>
[GlobalClass]
public partial class FireComponentProjectileWeight : FireComponentProjectileBase
{
    [Export] public Array<FireComponentProjectileWeightItem> projectileWeight = new();

    public override TowerDefenseProjectileCreateData GetProjectile(RandomNumberGenerator rand)
    {
        int total = 0;
        foreach (var item in projectileWeight)
            total += Mathf.Max(0, item.weight);
        if (total <= 0)
            return null;
        int roll = rand.RandiRange(0, total - 1);
        foreach (var item in projectileWeight)
        {
            roll -= Mathf.Max(0, item.weight);
            if (roll < 0)
                return item.projectileResource?.GetProjectile(rand);
        }
        return null;
    }
}
