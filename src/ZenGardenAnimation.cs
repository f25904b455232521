/*
 * Creates Zen Garden sprites (plants, pots, sprouts and effects) as AdobeAnimateSprite nodes under
 * a parent and a clip control, and positions them. A potted plant is built as a chain: pot, then
 * slot, then marker, then a RemoteTransform2D that drives a separate plant sprite. The plant is
 * scaled to fit using per-save-key bounds, which are loaded lazily from a JSON file chosen by the
 * active rendering method. VisibleBounds produces such bounds by scanning atlas pixels and caches
 * opaque regions for each UV rect. Every created sprite passes through Prepare, which recursively
 * resets render state and attaches the clip control.
 */
using Godot;
using System.Collections.Generic;

// 使用原编辑器导出的 JSON 保存的真实可见边界绘制植物盆栽。
public static class ZenGardenAnimation
{
    internal const double ToolFrameRate = 60.0;

    /// <summary>
    /// Stays null until EnsurePlantBounds first runs, then maps a packet saveKey to its visible
    /// rect using ordinal string comparison.
    /// </summary>
    static Dictionary<string, Rect2> _plantBounds;
    /// <summary>
    /// Opaque part of an atlas region, normalized to 0..1 inside that region's UV rect, kept across
    /// VisibleBounds calls.
    /// </summary>
    static readonly Dictionary<(ulong TextureId, int Layer, Rect2 UvRect), Rect2> OpaqueRegions = new();

    // GL/Vulkan 的可见边界不同，运行时选择与当前后端一致的数据。
    static Rect2 PottedBounds(TowerDefensePacketConfig packet)
    {
        EnsurePlantBounds();
        // Throws KeyNotFoundException when the saveKey has no entry, so callers can check with
        // HasPottedBounds first.
        return _plantBounds[packet.saveKey];
    }

    internal static bool HasPottedBounds(string saveKey)
    {
        // Blank or null keys return false without triggering the file load.
        if (string.IsNullOrWhiteSpace(saveKey)) return false;
        EnsurePlantBounds();
        return _plantBounds.ContainsKey(saveKey);
    }

    static void EnsurePlantBounds()
    {
        // The file is read at most once; later calls return at once with the loaded table.
        if (_plantBounds != null) return;
        _plantBounds = new Dictionary<string, Rect2>(System.StringComparer.Ordinal);
        // Only "gl_compatibility" selects the OpenGL file; every other rendering method reads the
        // Vulkan one.
        string method = RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility" ? "OpenGL" : "Vulkan";
        Json dataJson = GD.Load<Json>($"res://Asset/Config/ZenGarden/PlantBounds{method}.json");
        var data = dataJson.Data;
        var dataDictionary = data.AsGodotDictionary();
        foreach (var pair in dataDictionary)
        {
            string saveKey = pair.Key.AsString();
            var array = pair.Value.AsGodotArray();
            // Each array is x, y, width, height, so [10, 20, 30, 40] becomes position (10, 20) and
            // size (30, 40).
            _plantBounds.Add(saveKey, new Rect2(
                array[0].AsSingle(), array[1].AsSingle(),
                array[2].AsSingle(), array[3].AsSingle()));
        }
    }

    public static AdobeAnimateSprite Create(TowerDefensePacketConfig packet, Node parent, Control clip, Vector2 center, float scale)
    {
        var sprite = TowerDefenseManager.GetPacketSprite(packet, true);
        MountPlantSprite(sprite, packet, parent, clip, center, scale);
        return sprite;
    }

    internal static void MountPlantSprite(AdobeAnimateSprite sprite, TowerDefensePacketConfig packet, Node parent, Control clip, Vector2 center, float scale)
    {
        sprite.forceLocalRender = true;
        TowerDefenseManager.PrepareStandaloneSpriteLayers(sprite);
        parent.AddChild(sprite);
        // The config offset is shifted by (21, 23) before scaling: an offset of (30, 40) at scale
        // 2 places the sprite at center + (18, 34).
        sprite.Position = center + (packet.packetAnimeOffset - new Vector2(21f, 23f)) * scale;
        sprite.Scale = packet.packetAnimeScale * scale;
        // Flipping negates only X, after the config scale has been applied, so the magnitude is
        // kept.
        if (packet.packetFlip) sprite.Scale = new Vector2(-sprite.Scale.X, sprite.Scale.Y);
        sprite.SetAnimation(packet.packetAnimeClip, true);
        // Prepare runs after SetAnimation and resets the animation, so playback starts from its
        // beginning.
        Prepare(sprite, clip);
        AdobeAnimateRenderManager.WarmupRenderMount(sprite);
    }

    public static AdobeAnimateSprite CreatePot(Control parent, Control clip, Vector2 position, float scale, bool aquatic)
    {
        var pot = GD.Load<PackedScene>("res://Asset/Anime/Character/Plant/Chapter0/Pot/Pot.tscn").Instantiate<AdobeAnimateSprite>();
        pot.Name = "GardenPot";
        pot.forceLocalRender = true;
        parent.AddChild(pot);
        pot.Position = position;
        pot.Scale = Vector2.One * scale;
        pot.SetAnimation(aquatic ? "ZengardenWater" : "Zengarden", true);
        Prepare(pot, clip);
        return pot;
    }

    // 花盆、插槽和植物三层渲染都在这里组装：插槽跟随花盆层播放，植物跟随插槽层播放。
    public static AdobeAnimateSprite CreatePotted(TowerDefensePacketConfig packet, int age, bool aquatic, Control parent, Control clip, Vector2 position, float scale, bool facingLeft)
    {
        // The water pot is used only for grown plants; an age-0 sprout always sits in the land
        // pot.
        var mount = CreatePottedMount(parent, clip, position, scale, aquatic && age > 0);
        // The plant is added to the same parent as the pot rather than inside it, and follows the
        // mount through the RemoteTransform2D.
        var plant = CreatePottedPlant(packet, age, aquatic, parent, clip, facingLeft);
        AttachPottedPlant(mount.Pot, mount.PlantMount, plant);
        return plant;
    }

    internal static (AdobeAnimateSprite Pot, Marker2D PlantMount) CreatePottedMount(Control parent, Control clip, Vector2 position, float scale, bool aquatic)
    {
        var pot = CreatePot(parent, clip, position, scale, aquatic);
        var slot = new AdobeAnimateSlot
        {
            Name = "PlantSlot",
            followSlotId = 6,
            drawLayerId = 6,
            updateAllFrame = true,
        };
        pot.AddChild(slot);
        var mount = new Marker2D
        {
            Name = "PlantMount",
            Position = aquatic ? new Vector2(57.5f, 2.5f) : new Vector2(40f, 0f),
        };
        slot.AddChild(mount);
        return (pot, mount);
    }

    internal static AdobeAnimateSprite CreatePottedPlant(TowerDefensePacketConfig packet, int age, bool aquatic, Control parent, Control clip, bool facingLeft)
    {
        AdobeAnimateSprite plant = null;
        // Age 0 shows the sprout effect with no bounds fitting, so it needs no saved bounds entry.
        if (age == 0)
        {
            plant = CreateEffect("res://Asset/Anime/Effect/ZenGarden/Sprout/Sprout.tscn", "Idle", parent, clip, Vector2.Zero, 1f);
            plant.Name = "GardenSprout";
        }
        else
        {
            // Age 1 maps to 1, age 2 to 1.5, and any other value, including negatives, to 2.
            float plantScale = age switch { 1 => 1f, 2 => 1.5f, _ => 2f };
            plant = Create(packet, parent, clip, Vector2.Zero, plantScale);
            FitPottedPlant(plant, packet, age, aquatic, facingLeft);
        }
        plant.ZIndex = 1;
        return plant;
    }

    internal static void FitPottedPlant(AdobeAnimateSprite plant, TowerDefensePacketConfig packet, int age, bool aquatic, bool facingLeft)
    {
        // Recomputed here because the same factor also scales the fit targets below.
        float plantScale = age switch { 1 => 1f, 2 => 1.5f, _ => 2f };
        // 反转植物时只调整盆栽中的本地动画结果，保存的展示方向不受影响。
        if (facingLeft) plant.Scale *= new Vector2(-1f, 1f);
        var bounds = PottedBounds(packet);
        // The absolute value keeps the left flip from producing a negative size.
        var size = bounds.Size * plant.Scale.Abs();
        bool lily = aquatic && packet.characterConfig.plantGridOverrideType == TowerDefenseEnum.PLANTGRIDTYPE.LILYPAD;
        // 陆地 40 明显略大于 X100 的 36；水生 18 小于其 20。
        float fit = Mathf.Min(1f, Mathf.Min(36f * plantScale / size.X, (lily ? 18f : 40f) * plantScale / size.Y));
        plant.Scale *= fit;
        // Lily pads anchor on their center; every other plant anchors on its bottom-center.
        var anchor = lily ? bounds.GetCenter() : new Vector2(bounds.GetCenter().X, bounds.End.Y);
        // This overwrites the position set in MountPlantSprite. An anchor of (30, 80) at Scale (1,
        // 1) gives (-30, -48), which lands the anchor at (0, 32).
        plant.Position = new Vector2(0f, 32f) - anchor * plant.Scale;
    }

    internal static void AttachPottedPlant(AdobeAnimateSprite pot, Marker2D mount, AdobeAnimateSprite plant)
    {
        // The follower pushes its global transform onto the plant each frame. Copying the plant's
        // current local transform keeps the fit offset and scale relative to the mount.
        var follower = new RemoteTransform2D
        {
            Name = "PlantFollow",
            // 这里必须是注册时的局部姿态，不能用植物全局变换。
            Transform = plant.Transform,
        };
        mount.AddChild(follower);
        // 运行期重挂载到另一个父节点时，RemotePath 需要按新父节点重算。
        follower.RemotePath = follower.GetPathTo(plant);
        // The cache is forced and the pot's slot caches are rebuilt so that the very next draw
        // already shows the plant at the mount.
        follower.ForceUpdateCache();
        pot.RefreshManagedSlotSpriteCacheForRender();
        pot.UpdateChild();
        plant.QueueRedraw();
    }

    internal static Rect2 VisibleBounds(AdobeAnimateSprite sprite)
    {
        if (!sprite.TryBuildRenderSnapshot(out var snapshot, true))
            throw new System.InvalidOperationException("无法读取花园植物动画：" + sprite.SceneFilePath);
        var items = new List<AdobeAnimateDrawItem>();
        AdobeAnimateDrawItemBuilder.Build(snapshot, items);
        // The inverse maps the draw items from global space back into the sprite's own space.
        var inverse = snapshot.GlobalTransform.AffineInverse();
        var min = Vector2.One * float.PositiveInfinity;
        var max = Vector2.One * float.NegativeInfinity;
        var images = new Dictionary<(ulong TextureId, int Layer), Image>();
        try
        {
            foreach (var item in items)
            {
                // Items that are almost fully transparent add nothing to the bounds.
                if (item.Color.A <= 0.001f) continue;
                var opaque = OpaqueRegion(snapshot.Definition, item, images);
                if (!opaque.HasArea()) continue;
                // The normalized opaque rect goes through the item transform and then the inverse,
                // giving sprite-local bounds that are merged into min and max.
                var rect = inverse * item.Transform * opaque;
                min = min.Min(rect.Position);
                max = max.Max(rect.End);
            }
        }
        finally
        {
            // 图集 CPU 图片可能很大，边界扫描不能把整个序列的图片首帧都长期缓存。
            foreach (var image in images.Values) image.Dispose();
        }
        // Min and max stay infinite when no item contributed any area.
        if (!min.IsFinite() || !max.IsFinite() || max.X <= min.X || max.Y <= min.Y)
            throw new System.InvalidOperationException("花园植物动画没有可见内容：" + sprite.SceneFilePath);
        return new Rect2(min, max - min);
    }

    static Rect2 OpaqueRegion(AdobeAnimateRuntimeDefinition definition, AdobeAnimateDrawItem item, Dictionary<(ulong TextureId, int Layer), Image> images)
    {
        bool arrayLayout = definition.UsesAtlasTextureArrayLayout;
        // The array layout reads layers of a single texture array; the paged layout reads one
        // texture per atlas page.
        var texture = arrayLayout ? null : definition.AtlasPages[item.AtlasLayer];
        var textureId = arrayLayout ? definition.AtlasTextureArray.GetInstanceId() : texture.GetInstanceId();
        var key = (textureId, item.AtlasLayer, item.UvRect);
        // A cached region skips reading and decompressing the image altogether.
        if (OpaqueRegions.TryGetValue(key, out var cached)) return cached;

        var sourceKey = (textureId, item.AtlasLayer);
        if (!images.TryGetValue(sourceKey, out var image))
        {
            image = arrayLayout
                ? definition.AtlasTextureArray.GetLayerData(item.AtlasLayer)
                : texture.GetImage();
            // Decompression gives raw pixels for the region copy and the used-rect scan.
            if (image.IsCompressed()) image.Decompress();
            images.Add(sourceKey, image);
        }
        var size = (Vector2)image.GetSize();
        // UV converts to pixels: UV position (0.25, 0.5) and size (0.125, 0.25) on a 1024x512
        // image give position (256, 256) and size (128, 128).
        var sourceRect = new Rect2I(((Vector2I)(item.UvRect.Position * size).Round()), ((Vector2I)(item.UvRect.Size * size).Round()));
        using var region = image.GetRegion(sourceRect);
        var used = (Rect2)region.GetUsedRect();
        // A used rect of (16, 0, 64, 128) inside a 128x128 region becomes (0.125, 0, 0.5, 1).
        var opaque = new Rect2(used.Position / (Vector2)sourceRect.Size, used.Size / (Vector2)sourceRect.Size);
        OpaqueRegions.Add(key, opaque);
        return opaque;
    }

    public static AdobeAnimateSprite CreateEffect(string scenePath, string animation, Node parent, Control clip, Vector2 position, float scale = 1f, bool loop = true)
    {
        // Load, instantiate, mount and prepare are each timed under a separate profiler key.
        var started = TowerDefensePerfProfiler.Begin();
        var scene = GD.Load<PackedScene>(scenePath);
        TowerDefensePerfProfiler.End("zenGarden.effect.load", started);
        started = TowerDefensePerfProfiler.Begin();
        var effect = scene.Instantiate<AdobeAnimateSprite>();
        TowerDefensePerfProfiler.End("zenGarden.effect.instantiate", started);
        started = TowerDefensePerfProfiler.Begin();
        effect.forceLocalRender = true;
        parent.AddChild(effect);
        effect.Position = position;
        effect.Scale = Vector2.One * scale;
        effect.SetAnimation(animation, loop);
        TowerDefensePerfProfiler.End("zenGarden.effect.mount", started);
        started = TowerDefensePerfProfiler.Begin();
        Prepare(effect, clip);
        AdobeAnimateRenderManager.WarmupRenderMount(effect);
        TowerDefensePerfProfiler.End("zenGarden.effect.prepare", started);
        return effect;
    }

    public static void SetBrightness(Node node, float strength)
    {
        // The multiplier is 1 + strength, so 0 leaves colors unchanged and 0.5 brightens by half.
        // Nodes of other types are left as they are, but their children are still visited.
        if (node is AdobeAnimateSprite animation) animation.SetRenderColorMultiplier(new Color(1f + strength, 1f + strength, 1f + strength, 1f));
        else if (node is TextureRect rect) rect.SelfModulate = new Color(1f + strength, 1f + strength, 1f + strength, 1f);
        foreach (Node child in node.GetChildren()) SetBrightness(child, strength);
    }

    // 植物用整体可见包围盒底边定位，而不是只用中间插槽的边界。
    public static void AlignBase(AdobeAnimateSprite sprite, Vector2 anchor)
    {
        var definition = AdobeAnimateDefinitionCache.GetOrBuild(sprite.flashAnimeData);
        // 直接读取当前整帧的像素边界。
        var local = definition.FrameLocalBounds[sprite.frameIndex];
        var visibleBase = new Vector2(local.GetCenter().X + sprite.offset.X, local.End.Y + sprite.offset.Y);
        // With a visible base of (20, 50) and Scale (2, 2), the sprite moves to anchor - (40,
        // 100), putting that base on the anchor.
        sprite.Position = anchor - visibleBase * sprite.Scale;
    }

    public static void Prepare(Node node, Control clip)
    {
        if (node is AdobeAnimateSprite animation)
        {
            // Light mask 0 keeps these sprites out of every 2D light.
            animation.LightMask = 0;
            animation.forceLocalRender = true;
            animation.SetRenderClipControl(clip);
            animation.ResetAnimation();
            animation.UpdateMediaReplaceData();
            animation.UpdateChild();
            animation.RefreshManagedSlotSpriteCacheForRender();
            animation.SetFrozenPreview(false);
            animation.RefreshProcessScheduling();
            animation.QueueRedraw();
        }
        // Unlike SetBrightness, this also visits internal children, so the slots and sprites added
        // inside each sprite get the clip too.
        foreach (Node child in node.GetChildren(true)) Prepare(child, clip);
    }

}
