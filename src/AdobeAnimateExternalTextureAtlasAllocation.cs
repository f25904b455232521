using Godot;

/// <summary>
/// Where a picture sits in the global atlas: a page of a texture array, or a plain texture.
/// </summary>
public readonly struct AdobeAnimateExternalTextureAtlasAllocation
{
    public AdobeAnimateExternalTextureAtlasAllocation(Texture2D texture, Rect2 rect)
    {
        Texture = texture;
        Rect = rect;
    }

    public Texture2D Texture { get; }
    public Rect2 Rect { get; }
    public int AtlasPage { get; init; }
    public Texture2DArray TextureArray { get; init; }
    public Rid TextureArrayRid => TextureArray?.GetRid() ?? default;
    public Vector2 TextureArraySize => TextureArray == null ? Vector2.Zero : new Vector2(TextureArray.GetWidth(), TextureArray.GetHeight());
    public bool UsesTextureArray => TextureArray != null;
}
