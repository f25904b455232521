// Stand-in for the renderer's compiled form of an AdobeAnimateData: frame bounds only, no atlas pages.
using Godot;

public sealed class AdobeAnimateRuntimeDefinition
{
    /// <summary>Per frame, the area its slices cover in the sprite's local space.</summary>
    public Rect2[] FrameLocalBounds { get; init; } = [];
    public bool UsesAtlasTextureArrayLayout { get; init; }
    public Texture2D[] AtlasPages { get; init; } = [];
    public Texture2DArray AtlasTextureArray { get; init; }
}
