using Godot;

/// <summary>
/// A node that follows one layer of its parent sprite, so children (marks, mounts, status
/// visuals) move with the animation.
/// </summary>
[Tool]
[GlobalClass]
public partial class AdobeAnimateSlot : Node2D
{
    [Export] public int followSlotId = -1;
    /// <summary>The layer this slot's children are drawn with (renderer order).</summary>
    [Export] public int drawLayerId = -1;
    /// <summary>Follow on every frame of playback, not only on explicit updates.</summary>
    [Export] public bool updateAllFrame;

    public override void _Ready() => Update();

    public void Update()
    {
        if (GetParent() is AdobeAnimateSprite sprite && sprite.TryGetLayerTransform(followSlotId, out var transform))
            Transform = transform;
    }
}
