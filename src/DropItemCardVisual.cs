/*
 * Shows a drop item's card art inside this control, either as a texture on a reused sprite or as
 * an instantiated scene. When the config gives no card art, the art is taken from the drop's own
 * scene and cached per scene by ReadNativeArt. That reader strips non-visual nodes and returns a
 * texture when the sprite is plain enough, otherwise a repacked scene. ConfigureClip sets up every
 * AdobeAnimateSprite under the content to render clipped to the given control.
 */
using System.Runtime.CompilerServices;
using Godot;

public partial class DropItemCardVisual : Control
{
    /// <summary>
    /// Weak keys let a cached entry go once its scene is collected; GetValue runs ReadNativeArt
    /// only on a scene's first lookup.
    /// </summary>
    private static readonly ConditionalWeakTable<PackedScene, NativeArt?> NativeArtCache =
        [];

    private Sprite2D? _image;

    private sealed record NativeArt(Resource? Art, Transform2D Transform);

    public Node2D? Content
    {
        get;
        private set;
    }

    public void SetItem(DropItemConfig drop, Control clip)
    {
        if (Content != null) ClearItem();

        (var art, var transform) = (drop.CardArt, Transform2D.Identity);
        if (art is null && drop.Scene != null)
            (art, transform) = NativeArtCache.GetValue(drop.Scene, ReadNativeArt);

        if (art is Texture2D texture)
        {
            _image ??= GetNode<Sprite2D>("Center/Image");
            _image.Texture = texture;
            Content = _image;
        }
        else if (art is PackedScene scene)
        {
            Content = scene.Instantiate<Node2D>();
            // Combines the cached wrapper transform with the instantiated root's own transform.
            transform *= Content.Transform;
            ConfigureClip(Content, clip, drop.CardFrameRate);
            GetNode<Control>("Center").AddChild(Content);
        }
        else
        {
            // Unknown or missing art leaves the card hidden, since ClearItem hid it.
            return;
        }

        Content.Transform = transform.Scaled(Vector2.One * drop.CardScale);
        // The offset is added after scaling, so CardScale does not multiply it.
        Content.Position += drop.CardOffset;
        Content.Show();
        Show();
    }

    private static NativeArt ReadNativeArt(PackedScene scene)
    {
        var sample = scene.Instantiate<Node2D>();
        try
        {
            var visual =
                sample.GetNodeOrNull<Node2D>("SunSprite")
                ?? sample.GetNodeOrNull<Node2D>("SpriteNode");
            if (visual == null)
                return new NativeArt(null, Transform2D.Identity);

            KeepVisualChildren(visual, visual);
            var transform = Transform2D.Identity;
            // Matches the exact Node2D type only, so a single-child plain wrapper's transform is
            // folded in and its child is used instead.
            if (visual.GetType() == typeof(Node2D)
                && visual.GetChildCount() == 1)
            {
                transform = visual.Transform;
                visual = visual.GetChild<Node2D>(0);
                KeepVisualChildren(visual, visual);
            }

            // A texture is returned only when no sprite setting would change how it draws.
            if (visual is Sprite2D sprite
                && sprite.Centered
                && !sprite.RegionEnabled
                && sprite.Hframes == 1
                && sprite.Vframes == 1
                && !sprite.FlipH
                && !sprite.FlipV
                && sprite.GetChildCount() == 0
                && sprite.Offset == Vector2.Zero
                && sprite.Material == null
                && sprite.Modulate == Colors.White
                && sprite.SelfModulate == Colors.White)
            {
                return new NativeArt(sprite.Texture, transform * sprite.Transform);
            }

            // PackedScene.Pack only saves nodes owned by the packed root, which is why
            // KeepVisualChildren resets owners.
            var packed = new PackedScene();
            return new NativeArt(
                packed.Pack(visual) == Error.Ok ? packed : null,
                transform);
        }
        finally
        {
            sample.Free();
        }
    }

    private static void KeepVisualChildren(Node node, Node owner)
    {
        foreach (Node child in node.GetChildren())
        {
            // Frees any child that is not a Node2D, and also any Light2D or MoveComponent.
            if (child is not Node2D or Light2D or MoveComponent)
            {
                child.Free();
                continue;
            }

            child.Owner = owner;
            KeepVisualChildren(child, owner);
        }
    }

    public void ClearItem()
    {
        Hide();
        // Also covers null or already freed content.
        if (!GodotObject.IsInstanceValid(Content))
            return;

        Content.Hide();
        if (Content == _image)
            _image.Texture = null;
        else
            Content.QueueFree();
        Content = null;
    }

    public static void ConfigureClip(Node node, Control clip, double frameRate = 0)
    {
        if (node is AdobeAnimateSprite animate)
        {
            animate.onlyDraw = true;
            animate.LightMask = 0;
            animate.forceLocalRender = true;
            animate.keepRenderSubmittedWhenPaused = true;
            if (frameRate > 0
                && animate.flashAnimeData is { frameRate: > 0 })
            {
                // For example, a requested 12 over data at 24 gives a timeScale of 0.5; zero
                // leaves it unchanged.
                animate.timeScale = frameRate
                    / animate.flashAnimeData.frameRate;
            }
            animate.SetRenderClipControl(clip);
        }

        foreach (Node child in node.GetChildren())
            ConfigureClip(child, clip, frameRate);
    }
}
