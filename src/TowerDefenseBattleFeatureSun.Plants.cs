// The angel sunflower's blessing on the sky sun.
public partial class TowerDefenseBattleFeatureSun
{
    // Sun added to (or taken from) every sky drop by one angel sunflower.
    private const long AngelSunflowerSpawnBonus = 25;

    /// <summary>Makes every sky sun worth more; false while no sky sun falls.</summary>
    public bool TryApplyAngelSunflower()
    {
        if (!isRunning || config == null || !config.open)
            return false;
        spawnNum += AngelSunflowerSpawnBonus;
        return true;
    }

    /// <summary>A hypnotized angel makes sky sun worth less; false when there is nothing left to take.</summary>
    public bool TryDrainAngelSunflower()
    {
        if (!isRunning || config == null || !config.open || spawnNum <= AngelSunflowerSpawnBonus)
            return false;
        spawnNum -= AngelSunflowerSpawnBonus;
        return true;
    }
}
