/// <summary>
/// Categories that tag the battle debug messages the logger prints.
/// </summary>
public enum TowerDefenseLogCategory
{
    COMBAT,
}
