/// <summary>
/// Permanent garden purchases; the shop key is the member name. Saved as numbers.
/// </summary>
public enum ZenGardenUpgrade
{
    GoldWateringCan,
    Move,
    Music,
    Wheelbarrow,
    Mushroom,
    Aquarium,
    TreeOfWisdom
}
