// Stand-in for the GPU batch: each registered effect is a plain sprite child of the batcher, kept
// behind a generation-checked handle, instead of an instance in one shared multimesh.
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Plays one-shot sprite effects that the caller holds only by handle; each slot frees itself when
/// its clip completes.
/// </summary>
public partial class TowerDefenseEffectSpriteOnceBatcher : Node2D
{
    private sealed class Slot
    {
        public AdobeAnimateSprite Sprite;
        public uint Generation;
    }

    private static TowerDefenseEffectSpriteOnceBatcher _current;
    private static readonly HashSet<PackedScene> NotSprites = new();
    private readonly List<Slot> _slots = new();
    private readonly Stack<int> _freeSlots = new();

    /// <summary>The batcher of the running battle, made under the character node; null without one.</summary>
    public static TowerDefenseEffectSpriteOnceBatcher GetOrCreateNodeFreeFast()
    {
        if (IsInstanceValid(_current) && _current.IsInsideTree())
            return _current;
        var parent = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(parent))
            return null;
        _current = new TowerDefenseEffectSpriteOnceBatcher { Name = nameof(TowerDefenseEffectSpriteOnceBatcher) };
        parent.AddChild(_current);
        return _current;
    }

    public bool TryRegisterNodeFreeIdentity(PackedScene scene, Vector2I gridPos, string clips, Action<string> onAnimeCompleted,
        out TowerDefenseEffectSpriteOnceGpuHandle handle)
    {
        return TryRegisterNodeFree(scene, gridPos, clips, Transform2D.Identity, onAnimeCompleted, out handle);
    }

    /// <summary>False (and no handle) when the scene is not an animated sprite; such a scene is not tried again.</summary>
    public bool TryRegisterNodeFree(PackedScene scene, Vector2I gridPos, string clips, Transform2D transform,
        Action<string> onAnimeCompleted, out TowerDefenseEffectSpriteOnceGpuHandle handle)
    {
        handle = default;
        if (scene == null || NotSprites.Contains(scene))
            return false;
        var node = scene.Instantiate();
        if (node is not AdobeAnimateSprite sprite || sprite.flashAnimeData == null)
        {
            node.Free();
            NotSprites.Add(scene);
            return false;
        }
        int index;
        if (_freeSlots.Count > 0)
            index = _freeSlots.Pop();
        else
        {
            index = _slots.Count;
            _slots.Add(new Slot());
        }
        var slot = _slots[index];
        slot.Sprite = sprite;
        uint generation = slot.Generation;
        AddChild(sprite);
        sprite.GlobalTransform = transform;
        // Drawn on its row's layer, as BulletField layers rows.
        if (gridPos.Y >= 0)
            sprite.ZIndex = gridPos.Y * 15 + 9;
        sprite.OnAnimeCompleted += clip =>
        {
            onAnimeCompleted?.Invoke(clip);
            Release(index, generation);
        };
        sprite.SetAnimation(string.IsNullOrEmpty(clips) ? sprite.clip : clips, false);
        handle = new TowerDefenseEffectSpriteOnceGpuHandle(this, index, generation);
        return true;
    }

    public bool IsNodeFreeHandleValid(TowerDefenseEffectSpriteOnceGpuHandle handle) => TryGetSprite(handle, out _);

    public bool SetNodeFreeTransform(TowerDefenseEffectSpriteOnceGpuHandle handle, Transform2D transform)
    {
        if (!TryGetSprite(handle, out var sprite))
            return false;
        sprite.GlobalTransform = transform;
        return true;
    }

    public bool SetNodeFreeZIndex(TowerDefenseEffectSpriteOnceGpuHandle handle, int zIndex)
    {
        if (!TryGetSprite(handle, out var sprite))
            return false;
        sprite.ZIndex = zIndex;
        return true;
    }

    public bool RemoveNodeFree(TowerDefenseEffectSpriteOnceGpuHandle handle) => Release(handle.Index, handle.Generation);

    private bool TryGetSprite(TowerDefenseEffectSpriteOnceGpuHandle handle, out AdobeAnimateSprite sprite)
    {
        sprite = null;
        if (handle.Index < 0 || handle.Index >= _slots.Count || _slots[handle.Index].Generation != handle.Generation)
            return false;
        sprite = _slots[handle.Index].Sprite;
        return IsInstanceValid(sprite);
    }

    /// <summary>Frees the slot's sprite; the new generation makes old handles invalid.</summary>
    private bool Release(int index, uint generation)
    {
        if (index < 0 || index >= _slots.Count || _slots[index].Generation != generation)
            return false;
        var slot = _slots[index];
        if (IsInstanceValid(slot.Sprite))
            slot.Sprite.QueueFree();
        slot.Sprite = null;
        slot.Generation++;
        _freeSlots.Push(index);
        return true;
    }
}
