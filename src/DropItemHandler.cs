using Godot;

/// <summary>
/// What collecting a drop does. The positional entry is the old one; a legacy collection (one that
/// credits the local economy the old way) goes through it with its context parked, and the handler
/// takes the context back to credit through it.
/// </summary>
public abstract partial class DropItemHandler : Resource
{
    private DropItemCollectionContext? _legacyCollection;

    public abstract void OnCollect(Vector2 pos, long value);

    /// <summary>Handlers without an account path take every collection the old way.</summary>
    public virtual void OnCollect(DropItemCollectionContext context) => DispatchLegacyCollection(context);

    /// <summary>Whether the drop collects itself as soon as it lands.</summary>
    public virtual bool ShouldAutoCollect() => false;

    /// <summary>Clears the state a handler keeps across pickups, for a new battle.</summary>
    public virtual void Reset() { }

    protected void DispatchLegacyCollection(DropItemCollectionContext context)
    {
        _legacyCollection = context;
        try { OnCollect(Vector2.Zero, context.Value); }
        finally { _legacyCollection = null; }
    }

    /// <summary>Takes the context of the legacy collection in progress, once.</summary>
    protected bool TryTakeLegacyCollection(out DropItemCollectionContext context)
    {
        context = _legacyCollection.GetValueOrDefault();
        bool taken = _legacyCollection.HasValue;
        _legacyCollection = null;
        return taken;
    }
}
