// Stand-in for the renderer's snapshot of a sprite: its definition and where it stands.
using Godot;

public partial class AdobeAnimateSprite
{
    public sealed record RenderSnapshot(AdobeAnimateRuntimeDefinition Definition, Transform2D GlobalTransform);

    /// <summary>
    /// False for a sprite without data. With refreshChildren the slots first follow the current frame.
    /// </summary>
    public bool TryBuildRenderSnapshot(out RenderSnapshot snapshot, bool refreshChildren)
    {
        snapshot = null;
        if (flashAnimeData == null) return false;
        if (refreshChildren) UpdateChild();
        snapshot = new RenderSnapshot(AdobeAnimateDefinitionCache.GetOrBuild(flashAnimeData), GlobalTransform);
        return true;
    }
}
