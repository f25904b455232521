using Godot;
using Godot.Collections;

/// <summary>
/// One Adobe Animate export: clips, layers and the per-frame slices the renderer draws.
/// </summary>
[GlobalClass]
public partial class AdobeAnimateData : Resource
{
    [Export] public double frameRate = 30.0;
    [Export] public int frameMax;
    /// <summary>Clip name to Vector2I(first frame, end frame exclusive).</summary>
    [Export] public Dictionary clips = new();
    /// <summary>Layer name to layer id.</summary>
    [Export] public Dictionary layerDictionary = new();
    /// <summary>Frame index to Array [command, argument]: the labels that raise AnimeEvent.</summary>
    [Export] public Dictionary events = new();
    /// <summary>Per frame: the first slice and the slice count.</summary>
    [Export] public int[] frameOffsets = [];
    [Export] public int[] frameCounts = [];
    /// <summary>Per slice: its layer id and its 2x3 transform (a, b, c, d, tx, ty).</summary>
    [Export] public int[] sliceLayerIds = [];
    [Export] public float[] sliceTransforms = [];

    /// <summary>The frame range of a clip; an unknown clip spans the whole timeline.</summary>
    public Vector2I GetClipRange(string clip)
    {
        return clip != null && clips.TryGetValue(clip, out var range) ? range.AsVector2I() : new Vector2I(0, frameMax);
    }

    public bool TryGetLayerTransform(int frame, int layerId, out Transform2D transform)
    {
        transform = Transform2D.Identity;
        if (frame < 0 || frame >= frameOffsets.Length || frame >= frameCounts.Length)
            return false;
        for (int i = frameOffsets[frame], end = i + frameCounts[frame]; i < end && i < sliceLayerIds.Length; i++)
        {
            if (sliceLayerIds[i] != layerId || i * 6 + 5 >= sliceTransforms.Length)
                continue;
            var t = sliceTransforms;
            transform = new Transform2D(new Vector2(t[i * 6], t[i * 6 + 1]), new Vector2(t[i * 6 + 2], t[i * 6 + 3]),
                new Vector2(t[i * 6 + 4], t[i * 6 + 5]));
            return true;
        }
        return false;
    }
}
