using System.Collections.Generic;

/// <summary>The bullets one worker writes into one render bucket.</summary>
public sealed class AnimatedMeshBuildJob
{
    public AnimateMultiMeshRenderer.UnifiedBucket Bucket;
    public readonly List<AnimatedMeshBuildSegment> Segments = new();
    public int BulletCount;
}
