// Stand-in renderer: it keeps the definitions and the per-row instance buckets the bullet field
// builds each frame, but uploading them to GPU multimeshes is left to the game's renderer.
using System.Collections.Generic;
using Godot;

/// <summary>
/// Draws crowds of animated bullets: one bucket per (definition, row), filled between BeginFrame
/// and EndFrame.
/// </summary>
public partial class AnimateMultiMeshRenderer : Node2D
{
    public sealed class Definition
    {
        public AdobeAnimateData data;
        public int frameMax;
        public double frameRate;
        /// <summary>Where this definition's frames start in the shared animation texture.</summary>
        public int simpleAnimationBaseTexel;
    }

    public sealed class UnifiedBucket
    {
        public readonly AdobeAnimateZIndexCrowdBucket RenderBucket = new();
        public int RootCount;
    }

    public struct SimpleDrawContext
    {
        public bool IsValid;
        public UnifiedBucket Bucket;
        public Definition Definition;
    }

    private readonly List<Definition> _definitions = new();
    private readonly Dictionary<(int Definition, int Row), UnifiedBucket> _buckets = new();
    private int _nextBaseTexel;
    private int _visibleInstances;
    private double _animationTime;

    /// <summary>Registers a timeline and returns its definition id.</summary>
    public int AddDefinition(AdobeAnimateData data)
    {
        int index = _definitions.FindIndex(d => d.data == data);
        if (index >= 0)
            return index;
        _definitions.Add(new Definition
        {
            data = data,
            frameMax = data.frameMax,
            frameRate = data.frameRate,
            simpleAnimationBaseTexel = _nextBaseTexel,
        });
        _nextBaseTexel += data.frameMax;
        return _definitions.Count - 1;
    }

    public Definition GetDefinition(int definitionId)
    {
        return definitionId >= 0 && definitionId < _definitions.Count ? _definitions[definitionId] : null;
    }

    /// <summary>The clock the GPU animations play against.</summary>
    public void SetAnimationTime(double time) => _animationTime = time;

    public void BeginFrame()
    {
        foreach (var bucket in _buckets.Values)
        {
            bucket.RenderBucket.Clear();
            bucket.RootCount = 0;
        }
    }

    public bool TryPrepareSimpleDrawContext(int definitionId, int gridY, int count, out SimpleDrawContext context)
    {
        context = default;
        var definition = GetDefinition(definitionId);
        if (definition == null)
            return false;
        if (!_buckets.TryGetValue((definitionId, gridY), out var bucket))
            _buckets[(definitionId, gridY)] = bucket = new UnifiedBucket();
        bucket.RenderBucket.ReserveCapacity(count);
        context = new SimpleDrawContext { IsValid = true, Bucket = bucket, Definition = definition };
        return true;
    }

    /// <summary>Ends the frame: buckets left empty are dropped. A zIndex of -1 keeps the node's own.</summary>
    public void EndFrame(int zIndex)
    {
        if (zIndex >= 0)
            ZIndex = zIndex;
        _visibleInstances = 0;
        var empty = new List<(int, int)>();
        foreach (var (key, bucket) in _buckets)
        {
            if (bucket.RootCount == 0)
                empty.Add(key);
            _visibleInstances += bucket.RootCount;
        }
        foreach (var key in empty)
            _buckets.Remove(key);
    }

    public int GetUnifiedBucketCountForTest() => _buckets.Count;

    public int GetVisibleInstanceCountForTest() => _visibleInstances;
}
