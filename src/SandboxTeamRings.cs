/*
 * Draws a team-coloured ellipse around each visible character's shadow quad, plus a smaller yellow
 * ellipse for the selected character. Each ellipse is fitted to the texture's non-transparent
 * pixels, whose bounds are measured once per texture and cached. Nothing is drawn until the
 * board's session process is ready.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// 沙盒实体阵营圆环。
/// </summary>
public partial class SandboxTeamRings : Node2D
{
    private const int Segments = 96;
    private const float StrokeRatio = 0.035f;
    private const float SelectionScale = 0.86f;

    private readonly Dictionary<Texture2D, Rect2> _visibleRegions = new();
    /// <summary>
    /// Each array has one extra slot so the last point can repeat the first and close the loop.
    /// </summary>
    private readonly Vector2[] _teamPoints = new Vector2[Segments + 1];
    private readonly Vector2[] _selectionPoints = new Vector2[Segments + 1];

    public SandboxBoard Board { get; set; }

    public override void _Draw()
    {
        if (!IsInstanceValid(Board) || Board.Session?.Process?.IsReady != true)
            return;

        foreach (var character in Board.Session.Characters)
        {
            if (!SandboxBoard.IsMarkerVisible(character) || character.shadowComponent == null ||
                !character.shadowComponent.TryGetDrawQuad(out var texture, out var quadTransform))
                continue;

            var visibleRegion = GetVisibleRegion(texture);
            var center = quadTransform * visibleRegion.GetCenter();
            var horizontal = quadTransform.X * visibleRegion.Size.X * 0.5f;
            var vertical = quadTransform.Y * visibleRegion.Size.Y * 0.5f;
            // The stroke is 3.5% of the shorter axis's full length; half-axes of 40 and 20 give 20
            // × 2 × 0.035 = 1.4.
            var width = Mathf.Min(horizontal.Length(), vertical.Length()) * 2f * StrokeRatio;
            if (width <= 0f)
                continue;

            for (var index = 0; index < Segments; index++)
            {
                var angle = Mathf.Tau * index / Segments;
                // The half-axis vectors follow the quad's rotation and skew, so the ellipse tilts
                // with it.
                var offset = horizontal * Mathf.Cos(angle) + vertical * Mathf.Sin(angle);
                _teamPoints[index] = center + offset;
                _selectionPoints[index] = center + offset * SelectionScale;
            }

            _teamPoints[Segments] = _teamPoints[0];
            _selectionPoints[Segments] = _selectionPoints[0];

            DrawPolyline(_teamPoints, SandboxBoard.GetTeamColor(character), width, true);
            // The selection ring sits inside the team ring, at 86% of its size and stroke width.
            if (ReferenceEquals(character, Board.Selected))
                DrawPolyline(_selectionPoints, new Color("ffe165"), width * SelectionScale, true);
        }
    }

    /// <summary>
    /// 图片可能带透明边距；读取可见范围以让椭圆也贴合角色轮廓。
    /// </summary>
    private Rect2 GetVisibleRegion(Texture2D texture)
    {
        if (_visibleRegions.TryGetValue(texture, out var cached))
            return cached;

        using var image = texture.GetImage();
        // GetUsedRect needs uncompressed pixel data.
        if (image.IsCompressed())
            image.Decompress();

        var used = image.GetUsedRect();
        var size = texture.GetSize();
        // The region is expressed in fractions of the texture size, shifted so the texture centre
        // is zero. For a 100×100 texture with used rect (10,20) size 80×60, this gives position
        // (-0.4,-0.3) and size (0.8,0.6).
        var region = new Rect2(
            (Vector2)used.Position / size - Vector2.One * 0.5f,
            (Vector2)used.Size / size);
        _visibleRegions.Add(texture, region);
        return region;
    }
}
