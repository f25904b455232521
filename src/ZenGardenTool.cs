/// <summary>
/// What the cursor holds in the garden; also names the supplies the shop sells (the shop key is the
/// member name, None stands for the snail).
/// </summary>
public enum ZenGardenTool
{
    None,
    Water,
    Fertilizer,
    Spray,
    Music,
    Chocolate,
    /// <summary>The glove: moves a plant inside the shown garden.</summary>
    Move,
    /// <summary>The glove as the session names it for a move that does not start in the wheelbarrow.</summary>
    Cart = Move,
    Sell,
    Wheelbarrow,
    TreeFood,
    Seed
}
