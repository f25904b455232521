// Stand-in renderer: shadows are drawn as plain texture rects on one canvas item per owner
// instead of a shared GPU multimesh.
using System.Collections.Generic;
using Godot;

public static class TowerDefenseShadowMultiMeshRenderer
{
    private sealed class OwnerCanvas
    {
        public Rid Item;
        public long Frame = long.MinValue;
    }

    private static readonly Dictionary<Node2D, OwnerCanvas> Canvases = new();
    private static Texture2D _defaultShadowTexture;

    /// <summary>A soft black ellipse, 65 px across, drawn from a radial gradient.</summary>
    public static Texture2D DefaultShadowTexture => _defaultShadowTexture ??= new GradientTexture2D
    {
        Width = 65,
        Height = 65,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(0.5f, 0f),
        Gradient = new Gradient { Colors = [new Color(0, 0, 0, 0.5f), new Color(0, 0, 0, 0)], Offsets = [0f, 1f] },
    };

    public static Vector2 DefaultShadowTextureSize => DefaultShadowTexture.GetSize();

    /// <summary>
    /// Opens this physics frame's shadows of owner: the first call in a frame clears the shadows of
    /// the frame before.
    /// </summary>
    public static SubmissionContext PrepareSubmission(Node2D owner, Texture2D texture, long physicsFrame)
    {
        foreach (var stale in new List<Node2D>(Canvases.Keys))
        {
            if (!GodotObject.IsInstanceValid(stale))
            {
                RenderingServer.FreeRid(Canvases[stale].Item);
                Canvases.Remove(stale);
            }
        }
        if (!GodotObject.IsInstanceValid(owner) || !owner.IsInsideTree() || texture == null)
            return default;
        if (!Canvases.TryGetValue(owner, out var canvas))
        {
            canvas = new OwnerCanvas { Item = RenderingServer.CanvasItemCreate() };
            RenderingServer.CanvasItemSetParent(canvas.Item, owner.GetCanvasItem());
            // Drawn under the bullets of the owner.
            RenderingServer.CanvasItemSetDrawBehindParent(canvas.Item, true);
            Canvases[owner] = canvas;
        }
        if (canvas.Frame != physicsFrame)
        {
            canvas.Frame = physicsFrame;
            RenderingServer.CanvasItemClear(canvas.Item);
            // Shadows are submitted in global coordinates.
            RenderingServer.CanvasItemSetTransform(canvas.Item, owner.GlobalTransform.AffineInverse());
        }
        return new SubmissionContext(canvas.Item, texture.GetRid(), texture.GetSize());
    }

    public readonly struct SubmissionContext(Rid item, Rid texture, Vector2 textureSize)
    {
        public bool IsValid => item.IsValid && texture.IsValid;

        /// <summary>A shadow centred on (x, y), the texture scaled by (scaleX, scaleY).</summary>
        public void SubmitAxisAligned(float x, float y, float scaleX, float scaleY, Color color)
        {
            var size = textureSize * new Vector2(scaleX, scaleY);
            RenderingServer.CanvasItemAddTextureRect(item, new Rect2(new Vector2(x, y) - size / 2, size), texture, false, color);
        }
    }
}
