// Stand-in for the global atlas: each external texture is its own page; no packing into texture arrays.
using System.Collections.Generic;
using Godot;

public static class AdobeAnimateGlobalAtlasCache
{
    private static readonly Dictionary<string, AdobeAnimateExternalTextureAtlasAllocation> ByPath = new();
    private static readonly Dictionary<ulong, AdobeAnimateExternalTextureAtlasAllocation> ByTexture = new();

    /// <summary>Bumped when the atlas gains pages, so cached (also failed) preparations are redone.</summary>
    public static int CacheVersion { get; private set; }

    public static bool TryGetReplaceTextureAllocation(string path, out AdobeAnimateExternalTextureAtlasAllocation allocation)
    {
        if (ByPath.TryGetValue(path, out allocation))
            return true;
        var texture = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path) : null;
        if (texture == null)
            return false;
        allocation = new AdobeAnimateExternalTextureAtlasAllocation(texture, new Rect2(Vector2.Zero, texture.GetSize()));
        ByPath[path] = allocation;
        ByTexture[texture.GetInstanceId()] = allocation;
        CacheVersion++;
        return true;
    }

    /// <summary>The allocation of a region of a texture the atlas already holds.</summary>
    public static bool TryGetExternalTextureAllocation(Texture2D texture, Rect2 region, out AdobeAnimateExternalTextureAtlasAllocation allocation)
    {
        allocation = default;
        if (texture == null || !ByTexture.TryGetValue(texture.GetInstanceId(), out var page))
            return false;
        allocation = new AdobeAnimateExternalTextureAtlasAllocation(page.Texture,
            new Rect2(page.Rect.Position + region.Position, region.Size)) { AtlasPage = page.AtlasPage, TextureArray = page.TextureArray };
        return true;
    }
}
