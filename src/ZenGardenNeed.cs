/// <summary>
/// What a plant asks for next; Environment means it stands in a garden that does not suit it.
/// </summary>
public enum ZenGardenNeed
{
    None,
    Water,
    Fertilizer,
    Spray,
    Music,
    Environment
}
