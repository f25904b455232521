using System.Collections.Generic;
using Godot;

/// <summary>
/// The scripted sprite: playback runs in BatchPhysicsUpdate, which subclasses extend, and it can
/// lead followers and follow a layer of its parent sprite.
/// </summary>
[Tool]
[GlobalClass]
public partial class AdobeAnimateSpriteBase : AdobeAnimateSprite
{
    /// <summary>As a child of a sprite, follow the position / rotation of the parent's layer named like this node.</summary>
    [Export] public bool usePos = true;
    [Export] public bool useRotate = true;
    /// <summary>Parts drawn behind this sprite when it stands alone: key to node path.</summary>
    [Export] public Godot.Collections.Dictionary<string, NodePath> standaloneBehindParts;

    public bool IsRuntimeReadyCached { get; private set; }

    private readonly List<(AdobeAnimateSpriteBase Follower, bool SyncFrame)> _followers = new();
    private bool _frameLed;

    /// <summary>True when BatchPhysicsUpdate must run even while the playback cannot.</summary>
    protected virtual bool RequiresDisplayFrameBatchPhysicsUpdate => false;

    public override void _Ready()
    {
        base._Ready();
        if (RequiresDisplayFrameBatchPhysicsUpdate)
            SetPhysicsProcess(true);
        IsRuntimeReadyCached = !Engine.IsEditorHint();
    }

    public override void _PhysicsProcess(double delta)
    {
        if (CanRun() || RequiresDisplayFrameBatchPhysicsUpdate)
            BatchPhysicsUpdate(delta);
    }

    public bool CanRun() => !pause && IsInsideTree() && !Engine.IsEditorHint();

    public virtual void BatchPhysicsUpdate(double delta)
    {
        if (!CanRun())
            return;
        if (!_frameLed)
            Advance(delta);
        for (int i = _followers.Count - 1; i >= 0; i--)
        {
            var (follower, syncFrame) = _followers[i];
            if (!IsInstanceValid(follower))
            {
                _followers.RemoveAt(i);
                continue;
            }
            SyncRuntimeChildState(follower);
            if (syncFrame)
            {
                follower.clip = clip;
                follower.loop = loop;
                follower.frameIndex = frameIndex;
                follower.QueueRedraw();
            }
        }
    }

    /// <summary>The follower copies this sprite's pause and speed; with syncFrame also its clip and frame.</summary>
    public void RegisterPlaybackFollower(AdobeAnimateSpriteBase follower, bool syncFrame)
    {
        if (!IsInstanceValid(follower) || follower == this)
            return;
        _followers.RemoveAll(f => f.Follower == follower);
        _followers.Add((follower, syncFrame));
        follower._frameLed = syncFrame;
    }

    public void SyncRuntimeChildState(AdobeAnimateSpriteBase child)
    {
        child.pause = pause;
        child.timeScale = timeScale;
        child.playBack = playBack;
        if (child.GetParent() == this)
            child.FollowParentLayer(this);
    }

    public void FollowParentLayer(AdobeAnimateSprite parent)
    {
        if (parent.flashAnimeData == null
            || !parent.flashAnimeData.layerDictionary.TryGetValue(Name.ToString(), out var layerId)
            || !parent.TryGetLayerTransform(layerId.AsInt32(), out var transform))
            return;
        if (usePos)
            Position = transform.Origin;
        if (useRotate)
            Rotation = transform.Rotation;
    }
}
