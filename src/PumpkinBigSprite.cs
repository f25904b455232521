using Godot;

/// <summary>
/// Big pumpkin sprite: like the potato pumpkin, its back layer draws behind the plant it covers.
/// </summary>
[Tool]
public partial class PumpkinBigSprite : PotatoPumpkinSprite
{
}
