/*
 * Holds the five launch values that are passed through the Prepare modifier point. As a record,
 * two instances with equal fields compare equal.
 */
namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Settings that mods may modify for one level launch.
/// </summary>
public sealed record ValriLioLevelPreparationValues
{
    public string LevelKey { get; init; }
    public string ProcessName { get; init; }
    public string MapKey { get; init; }
    /// <summary>
    /// InitialSun and FirstWaveDelay are null when the level has no Sun or Wave feature.
    /// </summary>
    public long? InitialSun { get; init; }
    public double? FirstWaveDelay { get; init; }

    public ValriLioLevelPreparationValues(
        string LevelKey, string ProcessName, string MapKey,
        long? InitialSun, double? FirstWaveDelay)
    {
        this.LevelKey = LevelKey;
        this.ProcessName = ProcessName;
        this.MapKey = MapKey;
        this.InitialSun = InitialSun;
        this.FirstWaveDelay = FirstWaveDelay;
    }
}
