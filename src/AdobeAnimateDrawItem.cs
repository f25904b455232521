// Stand-in for one atlas slice the renderer draws.
using Godot;

public sealed class AdobeAnimateDrawItem
{
    public int AtlasLayer { get; init; }
    public Rect2 UvRect { get; init; }
    public Transform2D Transform { get; init; }
    public Color Color { get; init; }
}
