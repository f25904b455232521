/// <summary>
/// Where a plant wants to live, computed from its packet (ZenGardenSession.Habitat). Saved as numbers.
/// </summary>
public enum ZenGardenHabitat
{
    Land,
    Aquatic,
    Nocturnal,
    NocturnalAquatic,
    /// <summary>The plain day land habitat, as SellPrice and the spray drops name it.</summary>
    Ground = Land
}
