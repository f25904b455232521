/// <summary>
/// Bits of a projectile's int damageFlags (TowerDefenseEnum.PROJECTILE_DAMAGE_FLAG).
/// </summary>
public static class DamageFlags
{
    public const int IGNORE_SHIELD = (int)TowerDefenseEnum.PROJECTILE_DAMAGE_FLAG.DIRECT_BODY;
    public const int SUPPRESS_DEATHRATTLES = (int)TowerDefenseEnum.PROJECTILE_DAMAGE_FLAG.SUPPRESS_DEATHRATTLES;
}
