/// <summary>Stages of a catapult shot that leaves the screen upward and drops onto its target.</summary>
public enum CatapultSkyDropPhase
{
    None,
    Ascending,
    OffscreenWait,
    Descending,
}
