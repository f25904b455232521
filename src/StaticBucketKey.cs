/// <summary>
/// Value-equality key combining a grid row, an atlas texture array id and a layer.
/// </summary>
public readonly record struct StaticBucketKey(int GridY, ulong AtlasTextureArrayId, int AtlasLayer);
