/// <summary>
/// Bits of a projectile's int fireMethodFlags beyond TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.
/// </summary>
public static class FireMethodFlags
{
    public const int TEST = 1 << 7;     // a probe shot
    public const int DEAD = 1 << 8;     // fired by a dying character
}
