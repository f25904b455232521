// Stand-in renderer: playback (clips, frames, labels, filters, slots) is real, but drawing the
// Adobe Animate atlas slices is left to the game's renderer, which is not part of this tree.
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

/// <summary>
/// Plays an AdobeAnimateData timeline: a current clip, a frame index advanced by frameRate *
/// timeScale, frame labels raising OnAnimeEvent and the clip end raising OnAnimeCompleted.
/// </summary>
[Tool]
[GlobalClass]
public partial class AdobeAnimateSprite : Node2D
{
    [Export] public AdobeAnimateData flashAnimeData;
    [Export] public string clip = "";
    [Export] public bool loop = true;
    [Export] public int frameIndex;
    [Export] public double timeScale = 1.0;
    [Export] public bool pause;
    /// <summary>Plays the clip backwards.</summary>
    [Export] public bool playBack;
    [Export] public Vector2 offset;
    [Export] public Color meshColor = Colors.White;
    // Render options read by the atlas renderer.
    [Export] public bool forceLocalRender;
    [Export] public bool onlyDraw;
    [Export] public bool keepRenderSubmittedWhenPaused;

    /// <summary>True once a non-looping clip has shown its last frame.</summary>
    public bool clipOver { get; private set; }

    public event Action<string> OnAnimeCompleted;
    public event Action<string, Variant> OnAnimeEvent;

    private double _frameTime;
    private readonly Queue<(string Clip, double Delay, bool Loop)> _queue = new();
    private double _queueDelay;
    private readonly System.Collections.Generic.Dictionary<string, string> _atlasReplace = new();

    public override void _Ready()
    {
        RefreshProcessScheduling();
        if (flashAnimeData != null && !string.IsNullOrEmpty(clip) && !Engine.IsEditorHint())
            SetAnimation(clip, loop);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!pause && !Engine.IsEditorHint())
            Advance(delta);
    }

    public bool HasClip(string name) => flashAnimeData != null && flashAnimeData.clips.ContainsKey(name);

    /// <summary>
    /// Starts a clip from its first frame (its last when playing back). The blend time is a
    /// renderer cross-fade; frames switch at once here.
    /// </summary>
    public void SetAnimation(string name, bool loop = true, double blendTime = 0.0)
    {
        _queue.Clear();
        clip = name ?? "";
        this.loop = loop;
        ResetAnimation();
        RefreshProcessScheduling();
    }

    /// <summary>Queues a clip that starts after the current one completes, after delay seconds.</summary>
    public void AddAnimation(string name, double delay = 0.0, bool loop = true, double blendTime = 0.0)
    {
        if (clipOver && _queue.Count == 0 && delay <= 0.0)
        {
            SetAnimation(name, loop, blendTime);
            return;
        }
        _queue.Enqueue((name, delay, loop));
    }

    public void ResetAnimation()
    {
        clipOver = false;
        _frameTime = 0.0;
        if (flashAnimeData == null)
            return;
        var range = flashAnimeData.GetClipRange(clip);
        SetFrame(playBack ? range.Y - 1 : range.X);
    }

    /// <summary>Moves the timeline on by delta seconds of game time.</summary>
    protected void Advance(double delta)
    {
        if (flashAnimeData == null || flashAnimeData.frameRate <= 0.0)
            return;
        if (clipOver)
        {
            if (_queue.Count > 0 && (_queueDelay -= delta * timeScale) <= 0.0)
            {
                var next = _queue.Dequeue();
                clip = next.Clip;
                loop = next.Loop;
                ResetAnimation();
            }
            return;
        }
        _frameTime += delta * timeScale * flashAnimeData.frameRate;
        while (_frameTime >= 1.0 && !clipOver)
        {
            _frameTime -= 1.0;
            Step();
        }
    }

    private void Step()
    {
        var range = flashAnimeData.GetClipRange(clip);
        int next = frameIndex + (playBack ? -1 : 1);
        if (next >= range.X && next < range.Y)
        {
            SetFrame(next);
            return;
        }
        string finished = clip;
        // A queued clip ends a looping one at its next loop end.
        if (loop && _queue.Count == 0)
            SetFrame(playBack ? range.Y - 1 : range.X);
        else
        {
            clipOver = true;
            _queueDelay = _queue.Count > 0 ? _queue.Peek().Delay : 0.0;
        }
        OnAnimeCompleted?.Invoke(finished);
    }

    private void SetFrame(int frame)
    {
        frameIndex = frame;
        UpdateChild(true);
        QueueRedraw();
        if (flashAnimeData.events.TryGetValue(frame, out var label))
        {
            var pair = label.AsGodotArray();
            if (pair.Count > 0)
                OnAnimeEvent?.Invoke(pair[0].AsString(), pair.Count > 1 ? pair[1] : default);
        }
    }

    /// <summary>Shows (true) or hides (false) the named layers.</summary>
    public void SetFliters(Godot.Collections.Array layers, bool visible = true)
    {
        foreach (var layer in layers)
            SetFliter(layer.AsString(), visible);
    }

    public void SetFliter(string layer, bool visible)
    {
        // Layers that are real child nodes (slots, parts) are shown or hidden; the atlas renderer filters the rest.
        if (GetNodeOrNull(layer) is CanvasItem item)
            item.Visible = visible;
        QueueRedraw();
    }

    /// <summary>Updates the child slots to the current frame; from playback only those that follow every frame.</summary>
    public void UpdateChild() => UpdateChild(false);

    private void UpdateChild(bool fromPlayback)
    {
        foreach (var child in GetChildren())
        {
            if (child is AdobeAnimateSlot slot && (!fromPlayback || slot.updateAllFrame))
                slot.Update();
            else if (child is AdobeAnimateSpriteBase follower && follower.usePos | follower.useRotate)
                follower.FollowParentLayer(this);
        }
    }

    public bool TryGetLayerTransform(int layerId, out Transform2D transform)
    {
        transform = Transform2D.Identity;
        if (flashAnimeData == null || !flashAnimeData.TryGetLayerTransform(frameIndex, layerId, out transform))
            return false;
        transform = transform.Translated(offset);
        return true;
    }

    public void SetFrozenPreview(bool frozen)
    {
        pause = frozen;
        RefreshProcessScheduling();
    }

    /// <summary>Only a sprite with a timeline needs the physics tick.</summary>
    public void RefreshProcessScheduling() => SetPhysicsProcess(flashAnimeData != null);

    // Renderer hooks: the stand-in applies what Godot can and asks for a redraw.
    public void SetRenderClipControl(Control control)
    {
        // The control clips what is drawn below it.
        if (IsInstanceValid(control))
            control.ClipContents = true;
        QueueRedraw();
    }

    // The renderer's colour multiplier and self modulate tint this sprite alone, not its parts (the
    // zen garden brightens each sprite of a tree), so the stand-in shows their product in SelfModulate.
    private Color _renderColorMultiplier = Colors.White, _renderSelfModulate = Colors.White;

    public void SetRenderColorMultiplier(Color color) => SelfModulate = (_renderColorMultiplier = color) * _renderSelfModulate;

    public void SetRenderSelfModulate(Color color) => SelfModulate = _renderColorMultiplier * (_renderSelfModulate = color);

    public void NotifyAncestorTransformChangedForRender(bool immediate) => QueueRedraw();

    /// <summary>
    /// Draws the media (a picture of the export, e.g. "Wallnut_bodyZ.png") from another texture;
    /// an empty path restores it. False when the texture cannot be had.
    /// </summary>
    public bool SetAtlasReplace(string media, string path, bool updateNow)
    {
        if (string.IsNullOrEmpty(path))
            _atlasReplace.Remove(media);
        else if (AdobeAnimateGlobalAtlasCache.TryGetReplaceTextureAllocation(path, out _))
            _atlasReplace[media] = path;
        else
            return false;
        if (updateNow)
            UpdateMediaReplaceData();
        return true;
    }

    public string GetAtlasReplacePath(string media) => _atlasReplace.TryGetValue(media, out var path) ? path : string.Empty;

    public void UpdateMediaReplaceData() => QueueRedraw();

    public void RefreshManagedSlotSpriteCacheForRender() => UpdateChild();

    public bool TryBuildCrowdRenderState(out CrowdRenderState state)
    {
        state = null;
        if (flashAnimeData == null)
            return false;
        double fps = flashAnimeData.frameRate * timeScale;
        state = new CrowdRenderState(new CrowdRenderOwnerState(new CrowdGpuClock(!pause && fps > 0.0, fps)));
        return true;
    }

    public Dictionary ExportSpriteSave()
    {
        return new Dictionary
        {
            ["clip"] = clip, ["loop"] = loop, ["frameIndex"] = frameIndex, ["frameTime"] = _frameTime,
            ["clipOver"] = clipOver, ["pause"] = pause, ["timeScale"] = timeScale, ["playBack"] = playBack,
            ["offset"] = offset,
        };
    }

    public void ImportSpriteSave(Dictionary save)
    {
        if (save == null || !save.ContainsKey("clip"))
            return;
        _queue.Clear();
        clip = save["clip"].AsString();
        loop = save["loop"].AsBool();
        frameIndex = save["frameIndex"].AsInt32();
        _frameTime = save["frameTime"].AsDouble();
        clipOver = save["clipOver"].AsBool();
        pause = save["pause"].AsBool();
        timeScale = save["timeScale"].AsDouble();
        playBack = save["playBack"].AsBool();
        offset = save["offset"].AsVector2();
        UpdateChild();
        QueueRedraw();
    }

    public sealed record CrowdGpuClock(bool Enabled, double FramesPerSecond);
    public sealed record CrowdRenderOwnerState(CrowdGpuClock GpuClock);
    public sealed record CrowdRenderState(CrowdRenderOwnerState GpuGraphRootOwnerState);
}
