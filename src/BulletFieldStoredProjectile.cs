using System.Collections.Generic;
using Godot;
using Godot.Collections;

/// <summary>
/// A projectile carried in a bullet's event payload, held in its saved (dictionary) form so it
/// survives a battle save unchanged.
/// </summary>
public sealed class BulletFieldStoredProjectile
{
    public readonly Dictionary save;

    public BulletFieldStoredProjectile(Dictionary save) => this.save = save;

    public static Array ExportSave(BulletFieldStoredProjectile[] projectiles)
    {
        var result = new Array();
        foreach (BulletFieldStoredProjectile projectile in projectiles)
            if (projectile?.save != null) result.Add(projectile.save.Duplicate(true));
        return result;
    }

    /// <summary> Entries that are not dictionaries are dropped. </summary>
    public static BulletFieldStoredProjectile[] ImportSave(Array saves)
    {
        var result = new List<BulletFieldStoredProjectile>(saves.Count);
        foreach (Variant entry in saves)
            if (entry.VariantType == Variant.Type.Dictionary)
                result.Add(new BulletFieldStoredProjectile(entry.AsGodotDictionary().Duplicate(true)));
        return result.ToArray();
    }
}
