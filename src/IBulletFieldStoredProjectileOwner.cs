/// <summary>
/// A character that holds bullets under its own control (externalControlled). A battle save
/// records the owner's order for each such bullet so that the owner can take it back on load.
/// </summary>
public interface IBulletFieldStoredProjectileOwner
{
    /// <summary> Config name saved for the owner's bullets in place of the bullet's own. </summary>
    string StoredProjectileSaveConfigName { get; }

    int GetStoredProjectileSaveOrder(BulletField field, int index);

    /// <summary> Rebinds a loaded bullet; false when the owner refuses it. </summary>
    bool RestoreStoredProjectile(BulletField field, int index, int order);
}
