// Stand-in renderer: draws the whole external atlas texture; the game's atlas renderer is not part of this tree.
using Godot;

/// <summary>
/// A single picture taken from a replaceable external atlas texture.
/// </summary>
[Tool]
[GlobalClass]
public partial class AdobeAnimatePart : Node2D
{
    [Export] public string externalAtlasTexturePath = "";
    [Export] public bool externalAtlasCentered = true;

    public override void _Ready() => QueueRedraw();

    public override void _Draw()
    {
        if (string.IsNullOrWhiteSpace(externalAtlasTexturePath)
            || !AdobeAnimateGlobalAtlasCache.TryGetReplaceTextureAllocation(externalAtlasTexturePath, out var allocation))
            return;
        var rect = new Rect2(externalAtlasCentered ? -allocation.Rect.Size / 2 : Vector2.Zero, allocation.Rect.Size);
        DrawTextureRectRegion(allocation.Texture, rect, allocation.Rect);
    }
}
