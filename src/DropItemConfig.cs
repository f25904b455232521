using Godot;

/// <summary>
/// A drop (sun, coin, item): its pool id, value and the art its reward card shows.
/// </summary>
[GlobalClass]
public partial class DropItemConfig : Resource
{
    [Export] public ObjectManagerConfig.OBJECT Id;
    [Export] public DropCategory Category = DropCategory.Currency;
    [Export] public int Value;
    [Export] public PackedScene Scene;
    // A Texture2D or a PackedScene; when empty the art is read from Scene.
    [Export] public Resource CardArt;
    [Export] public double CardFrameRate;
    [Export] public float CardScale = 1f;
    [Export] public Vector2 CardOffset;
    /// <summary>What collecting the drop does; none keeps the drop's own credit.</summary>
    [Export] public DropItemHandler Handler;
}
