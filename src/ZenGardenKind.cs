/// <summary>
/// The places a garden plant can stand. Saved as numbers, so the order must not change.
/// </summary>
public enum ZenGardenKind
{
    Greenhouse,
    Mushroom,
    Aquarium,
    /// <summary>The one-plant holding slot of the wheelbarrow.</summary>
    Wheelbarrow,
    WisdomTree
}
