using Godot;

/// <summary>One multimesh of static bullets for a lane, texture array and layer.</summary>
public sealed class StaticBucket
{
    public MultiMeshInstance2D Instance;
    public MultiMesh MultiMesh;
    /// <summary>16 floats per instance, as MultiMesh.Buffer takes them.</summary>
    public float[] Buffer = System.Array.Empty<float>();
    public int Count;
    public long LastTouchedFrame = long.MinValue;
    public int UnderusedFrames;
}
