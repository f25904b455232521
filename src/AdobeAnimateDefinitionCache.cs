// Stand-in for the renderer's definition cache: builds the frame bounds from the slice transforms.
using System.Runtime.CompilerServices;
using Godot;

public static class AdobeAnimateDefinitionCache
{
    private static readonly ConditionalWeakTable<AdobeAnimateData, AdobeAnimateRuntimeDefinition> Cache = new();

    public static AdobeAnimateRuntimeDefinition GetOrBuild(AdobeAnimateData data) => Cache.GetValue(data, Build);

    private static AdobeAnimateRuntimeDefinition Build(AdobeAnimateData data)
    {
        var bounds = new Rect2[data.frameOffsets.Length];
        for (int frame = 0; frame < bounds.Length && frame < data.frameCounts.Length; frame++)
        {
            // The data holds no slice sizes, so a frame covers its slice origins.
            for (int slice = data.frameOffsets[frame], end = slice + data.frameCounts[frame]; slice < end && slice * 6 + 5 < data.sliceTransforms.Length; slice++)
            {
                var origin = new Vector2(data.sliceTransforms[slice * 6 + 4], data.sliceTransforms[slice * 6 + 5]);
                bounds[frame] = slice == data.frameOffsets[frame] ? new Rect2(origin, Vector2.Zero) : bounds[frame].Expand(origin);
            }
        }
        return new AdobeAnimateRuntimeDefinition { FrameLocalBounds = bounds };
    }
}
