using Godot;

/// <summary>
/// A fire entry that always shoots the same projectile.
/// </summary>
[GlobalClass]
public partial class FireComponentProjectileSingle : FireComponentProjectileBase
{
    [Export] public TowerDefenseProjectileCreateData projectileData = new();

    // Renaming the projectile drops the data's built config, so the next shot uses the new one.
    public string projectileName
    {
        get => projectileData?.projectileName ?? "";
        set
        {
            projectileData ??= new TowerDefenseProjectileCreateData();
            projectileData.projectileName = value;
            projectileData.InvalidateConfigCache();
        }
    }

    public override TowerDefenseProjectileCreateData GetProjectile(RandomNumberGenerator rand) => projectileData;
}
