using Godot;

/// <summary>
/// One static bullet picture: its source region, placement and where it sits in the atlas array.
/// </summary>
public sealed class SpriteAtlasEntry
{
    public Texture2D texture;
    public Rect2 region;
    public Vector2 size;
    public Vector2 position;
    public bool centered = true;
    public Vector2 offset;
    /// <summary>Packed by BulletField's own runtime atlas rather than taken from the global atlas.</summary>
    public bool runtimePacked;
    public TextureLayered atlasTextureArray;
    public ulong atlasTextureArrayId;
    public Vector2 atlasTextureArraySize;
    public int atlasLayer;
    public Vector2 uvOffset;
    public Vector2 uvSize;
}
