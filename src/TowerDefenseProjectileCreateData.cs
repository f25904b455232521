using Godot;

/// <summary>
/// A projectile to fire: a config by name plus the values a shooter sets for it. Fields without an
/// override flag always replace the config's; the flagged ones only when their flag is set.
/// </summary>
[GlobalClass]
public partial class TowerDefenseProjectileCreateData : Resource
{
    [Export] public StringName projectileName = "";
    // Empty keeps the config's skin and texture.
    [Export] public StringName skinName = "";
    [Export] public Texture2D projectileTexture;
    [Export] public double baseDamage = 20;
    [Export] public Vector2 scale = Vector2.One;
    [Export] public Vector2 size = new(20, 20);
    [Export] public int collisionFlags = 1;
    [Export] public int damageFlags = (int)TowerDefenseEnum.PROJECTILE_DAMAGE_FLAG.HITSHIELD;
    [Export] public int fireMethodFlags = (int)TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.SHOOTER;
    // Share of the damage dealt to the targets in range.
    [Export] public double hitPesontage = 1;

    [Export] public bool overridePenetrateNum;
    [Export] public int penetrateNum;
    [Export] public bool overrideCatapultHeight;
    [Export] public double catapultHeight;
    [Export] public bool overrideRotateFollowVelocity;
    [Export] public bool rotateFollowVelocity;
    [Export] public bool rangeOverride;
    [Export] public bool useRange;
    [Export] public Vector2 rangeSize = Vector2.One;

    private TowerDefenseProjectileConfig _config;

    public TowerDefenseProjectileCreateData() { }

    public TowerDefenseProjectileCreateData(StringName projectileName) => this.projectileName = projectileName;

    /// <summary>
    /// A copy of the named config with these values applied, kept until InvalidateConfigCache so
    /// BulletField's per-config caches see one config. Null when the name has no config.
    /// </summary>
    public TowerDefenseProjectileConfig BuildConfig()
    {
        if (IsInstanceValid(_config)) return _config;
        TowerDefenseProjectileConfig source = TowerDefenseManager.GetProjectileConfig(projectileName);
        if (source == null) return null;
        var config = (TowerDefenseProjectileConfig)source.Duplicate();
        if (skinName != null && !skinName.IsEmpty) config.skinName = skinName;
        if (projectileTexture != null) config.projectileTexture = projectileTexture;
        config.baseDamage = baseDamage;
        config.scale = scale;
        config.size = size;
        config.damageFlags = damageFlags;
        config.fireMethodFlags = fireMethodFlags;
        config.hitPesontage = hitPesontage;
        if (overridePenetrateNum) config.penetrateNum = penetrateNum;
        if (overrideCatapultHeight) config.catapultHeight = catapultHeight;
        if (overrideRotateFollowVelocity) config.rotateFollowVelocity = rotateFollowVelocity;
        if (rangeOverride)
        {
            config.useRange = useRange;
            config.rangeSize = rangeSize;
        }
        return _config = config;
    }

    /// <summary> Call after changing a field, so the next BuildConfig applies it. </summary>
    public void InvalidateConfigCache() => _config = null;
}
