using System.Collections.Generic;

/// <summary>A run of bullet indices in one row bucket: Row[Start .. Start + Count).</summary>
public readonly record struct AnimatedMeshBuildSegment(List<int> Row, int Start, int Count);
