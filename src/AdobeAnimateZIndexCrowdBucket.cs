using System.Collections.Generic;
using Godot;

/// <summary>
/// The instances of one crowd bucket for this frame: a transform and a GPU clock each (the base
/// texel of the animation, the elapsed time and the frame rate the shader plays it at).
/// </summary>
public sealed class AdobeAnimateZIndexCrowdBucket
{
    public readonly record struct Instance(Transform2D Transform, int BaseTexel, float Elapsed, float FrameRate);

    public readonly List<Instance> Instances = new();

    public void Clear() => Instances.Clear();

    /// <summary>Makes room so the reserved appends that follow never grow the list.</summary>
    public void ReserveCapacity(int count) => Instances.EnsureCapacity(Instances.Count + count);

    public void AppendGpuClockSimpleReserved(Transform2D transform, int baseTexel, double elapsed, float frameRate)
    {
        Instances.Add(new Instance(transform, baseTexel, (float)elapsed, frameRate));
    }
}
