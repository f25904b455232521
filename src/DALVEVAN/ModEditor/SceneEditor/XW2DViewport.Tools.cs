/*
 * Holds the 2D viewport's tool and drag modes, its gizmo handle kinds and the helpers that
 * transform drags use. Positions and bounds are measured in scene world space: item transforms
 * pass through the canvas layer preview transform and CanvasToSceneWorld. Scale drags rebuild
 * every dragged node from its recorded start state on each pointer update, so factors never
 * compound between updates. Pivot drags are committed as one undo action whose do and undo steps
 * both call NotifyTransformHistoryApplied, so the viewport hears of history changes in either
 * direction.
 */
using System;
using System.Linq;
using Godot;
using DALVEVAN.ModEditor.Core;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>
/// Tool modes, gizmo handles and the helpers the transform drags use.
/// </summary>
public partial class XW2DViewport
{
    public enum ToolMode { Select, Move, Rotate, Scale, Pivot }

    public enum DragMode { None, DragQueued, DragMove, DragRotate, DragScale, DragPivot }

    public enum GridVisibility { ShowWhenSnapping }

    public enum GizmoHandleType
    {
        None, MoveX, MoveY, MoveFree,
        ScaleTopLeft, ScaleTop, ScaleTopRight, ScaleRight, ScaleBottomRight, ScaleBottom, ScaleBottomLeft, ScaleLeft,
        AnchorTopLeft, AnchorTopRight, AnchorBottomRight, AnchorBottomLeft,
        ControlSizeTopLeft, ControlSizeTop, ControlSizeTopRight, ControlSizeRight,
        ControlSizeBottomRight, ControlSizeBottom, ControlSizeBottomLeft, ControlSizeLeft
    }

    /// <summary>The scene editor that shows the selected node's transform fields.</summary>
    public interface IEditorHost
    {
        void RefreshDirectTransformSurface();
    }

    /// <summary>
    /// A new viewport starts in Select mode.
    /// </summary>
    public ToolMode CurrentToolMode { get; set; } = ToolMode.Select;
    public IEditorHost Editor { get; set; }

    /// <summary>
    /// A step of zero or below turns snapping off; otherwise 13 with step 5 gives Round(2.6) * 5 =
    /// 15.
    /// </summary>
    private static float SnapValue(float value, float step) => step <= 0f ? value : Mathf.Round(value / step) * step;

    private Vector2 ApplyGridSnapToWorld(Vector2 worldPosition) => ApplyMoveSnap(Vector2.Zero, worldPosition);

    /// <summary>
    /// Gives the axis-aligned box around four corners, e.g. (0,0), (2,1), (1,3), (-1,2) give min
    /// (-1,0), max (2,3), so position (-1,0) and size (3,3).
    /// </summary>
    private static Rect2 BuildRectFromPoints(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        var min = new Vector2(Mathf.Min(Mathf.Min(a.X, b.X), Mathf.Min(c.X, d.X)), Mathf.Min(Mathf.Min(a.Y, b.Y), Mathf.Min(c.Y, d.Y)));
        var max = new Vector2(Mathf.Max(Mathf.Max(a.X, b.X), Mathf.Max(c.X, d.X)), Mathf.Max(Mathf.Max(a.Y, b.Y), Mathf.Max(c.Y, d.Y)));
        return new Rect2(min, max - min);
    }

    /// <summary>Godot draws a CanvasLayer in screen space; the preview places it over the scene world instead.</summary>
    private Transform2D GetCanvasLayerPreviewTransform() =>
        GodotObject.IsInstanceValid(_sceneContainer) ? _sceneContainer.GetGlobalTransform() : Transform2D.Identity;

    private Vector2 ViewToWorld(Vector2 viewPosition) => CanvasToSceneWorld(viewPosition);

    /// <summary>
    /// The item's global transform is first put through the preview transform chosen for that item,
    /// then its origin is mapped to scene world.
    /// </summary>
    private Vector2 GetCanvasItemWorldOrigin(CanvasItem item) =>
        CanvasToSceneWorld((GetCanvasLayerPreviewTransformForItem(item) * item.GetGlobalTransform()).Origin);

    /// <summary>
    /// A Control is measured by its size and a Sprite2D by GetRect; any other item becomes a
    /// zero-size rect at its origin, so it counts as a single point when rects are merged.
    /// </summary>
    private Rect2 GetWorldRectForItem(CanvasItem item) => item switch
    {
        Control control => BuildWorldRectFromLocalRect(control, new Rect2(Vector2.Zero, control.Size)),
        Sprite2D sprite => BuildWorldRectFromLocalRect(sprite, sprite.GetRect()),
        _ => new Rect2(GetCanvasItemWorldOrigin(item), Vector2.Zero)
    };

    /// <summary>One node pivots on its own origin; several pivot on the centre of their bounds.</summary>
    private Vector2 GetSelectionPivotWorldPosition()
    {
        // Freed nodes and nodes that are not CanvasItems are dropped before counting.
        var items = (XWEditorInterface.Instance?.GetEditorSelection()?.GetTransformableSelectedNodes() ?? [])
            .OfType<CanvasItem>().Where(GodotObject.IsInstanceValid).ToList();
        if (items.Count == 1)
            return GetCanvasItemWorldOrigin(items[0]);
        // With nothing selected the pivot falls back to where the drag started.
        if (items.Count == 0)
            return _dragStartWorldPosition;
        // Merges every item's world rect and takes the centre of the merged rect.
        return items.Select(GetWorldRectForItem).Aggregate((a, b) => a.Merge(b)).GetCenter();
    }

    /// <summary>
    /// Reads the states recorded at drag start rather than the live selection, so the pivot stays
    /// put while nodes move.
    /// </summary>
    private Vector2 GetDragSelectionPivotWorldPosition() =>
        _dragStartStates.Count == 1 ? _dragStartStates.Values.First().WorldOrigin : GetDragSelectionBounds().GetCenter();

    /// <summary>Godot's own editor lock flag.</summary>
    private static bool IsNodeLocked(Node node) => node.HasMeta("_edit_lock_") && node.GetMeta("_edit_lock_").AsBool();

    /// <summary>
    /// A handle is a scale handle only when it appears in ScaleHandles.
    /// </summary>
    private static bool IsScaleHandle(GizmoHandleType handle) => Array.IndexOf(ScaleHandles, handle) >= 0;

    /// <summary>
    /// Approximate comparisons keep float drift from counting as a change; false only when
    /// position, scale and rotation all match.
    /// </summary>
    private static bool HasTransformChanged(DragTransformState start, DragTransformState end) =>
        !start.Position.IsEqualApprox(end.Position) || !start.Scale.IsEqualApprox(end.Scale) || !Mathf.IsEqualApprox(start.Rotation, end.Rotation);

    /// <summary>The MoveX and MoveY handles keep only the part of the delta along their gizmo axis.</summary>
    private Vector2 ConstrainActiveMoveDelta(Vector2 delta)
    {
        // The axis is normalized so the dot product is the delta's length along it: axis (2,0) and
        // delta (3,4) give (3,0). Rotated gizmo axes work the same way.
        var axis = (_activeGizmoHandle == GizmoHandleType.MoveX ? _gizmoAxisXWorld : _gizmoAxisYWorld).Normalized();
        return axis * delta.Dot(axis);
    }

    /// <summary>
    /// A handle scales about the opposite side of the start bounds: edge handles one axis, corners
    /// both. With constrainToLocalAxis a corner keeps the aspect ratio.
    /// </summary>
    private void UpdateHandleScale(Vector2 worldPosition, bool constrainToLocalAxis)
    {
        // The index order is read as top-left, top, top-right, right, bottom-right, bottom,
        // bottom-left, left; side holds -1 for left or top, 1 for right or bottom and 0 for an
        // axis the handle leaves alone. A handle not in the array has index -1, which gives side
        // (0,0), so every factor stays 1.
        int index = Array.IndexOf(ScaleHandles, _activeGizmoHandle);
        var side = new Vector2(index is 0 or 6 or 7 ? -1 : index is 2 or 3 or 4 ? 1 : 0, index is 0 or 1 or 2 ? -1 : index is 4 or 5 or 6 ? 1 : 0);
        var half = _dragStartSelectionBounds.Size / 2f;
        var center = _dragStartSelectionBounds.GetCenter();
        // The anchor is the side opposite the handle: bounds at (0,0) with size (100,50) and the
        // bottom-right handle, side (1,1), give centre (50,25), half (50,25) and anchor (0,0).
        var anchor = center - side * half;
        // The factor is the new extent over the start extent: a pointer at x = 150 gives (150 - 0)
        // / (1 * 50 * 2) = 1.5. The 0.01 floor stops a flip or a zero scale when the pointer
        // crosses the anchor; a free axis or a near-zero size keeps 1.
        float Factor(float sign, float current, float anchorValue, float halfSize) =>
            sign == 0f || halfSize <= 0.0005f ? 1f : Mathf.Max(0.01f, (current - anchorValue) / (sign * halfSize * 2f));
        var factor = new Vector2(Factor(side.X, worldPosition.X, anchor.X, half.X), Factor(side.Y, worldPosition.Y, anchor.Y, half.Y));
        // Only corners are evened out: factors 1.5 and 1.0 both become 1.25.
        if (constrainToLocalAxis && side.X != 0f && side.Y != 0f)
            factor = Vector2.One * ((factor.X + factor.Y) / 2f);
        // Snapping touches only the axes the handle moves, so a free axis stays exactly 1.
        factor = new Vector2(side.X == 0f ? 1f : ApplyScaleSnap(factor.X), side.Y == 0f ? 1f : ApplyScaleSnap(factor.Y));

        foreach (var (node, startState) in _dragStartStates)
        {
            if (!GodotObject.IsInstanceValid(node) || IsNodeLocked(node) || node is not CanvasItem canvasItem)
                continue;
            // Resetting the position first makes the world origin read below belong to the start
            // position with the new scale.
            SetNodePosition(node, startState.Position);
            SetNodeScale(node, startState.Scale * factor);
            // Each origin keeps its place relative to the anchor: origin (100,50), anchor (0,0)
            // and factor 1.5 give (150,75).
            var scaledWorldOrigin = anchor + (startState.WorldOrigin - anchor) * factor;
            // The gap between the wanted and the current world origin is turned back into a local
            // position; when that fails the node stays at its start position.
            if (TryResolveLocalPositionForWorldDelta(node, startState.Position, scaledWorldOrigin - GetCanvasItemWorldOrigin(canvasItem), out var localTarget))
                SetNodePosition(node, localTarget);
        }
    }

    /// <summary>
    /// The axes go back to world right and down, Godot's y-down directions.
    /// </summary>
    private void ResetGizmoState()
    {
        _activeGizmoHandle = GizmoHandleType.None;
        _gizmoAxisXWorld = Vector2.Right;
        _gizmoAxisYWorld = Vector2.Down;
    }

    /// <summary>
    /// Children are redrawn as well as the viewport itself.
    /// </summary>
    private void QueueRedrawAll()
    {
        QueueRedraw();
        foreach (var child in GetChildren())
            if (child is CanvasItem item)
                item.QueueRedraw();
    }

    /// <summary>
    /// Gives 0 when there is no editor interface or undo manager.
    /// </summary>
    private int CurrentSceneHistoryId() => XWEditorInterface.Instance?.GetUndoRedoManager()?.GetObjectHistoryId(_sceneInstance) ?? 0;

    /// <summary>
    /// Control pivots and Sprite2D offsets are plain properties; other nodes keep the pivot in
    /// metadata, which undo removes again when it was not there before the drag.
    /// </summary>
    private void CommitPivotDragUndo()
    {
        // Does nothing without an undo manager or with no pivot start states recorded.
        var manager = XWEditorInterface.Instance?.GetUndoRedoManager();
        if (!GodotObject.IsInstanceValid(manager) || _pivotStartStates.Count == 0)
            return;
        // A single action covers every node dragged, so one undo reverts them all.
        manager.CreateAction("移动 2D 节点轴心", historyId: CurrentSceneHistoryId());
        foreach (var (node, start) in _pivotStartStates)
        {
            if (!GodotObject.IsInstanceValid(node))
                continue;
            switch (node)
            {
                case Control control:
                    // The do value is the property's value at commit time, after the drag.
                    manager.AddDoProperty(control, "pivot_offset", control.PivotOffset);
                    manager.AddUndoProperty(control, "pivot_offset", start.Value);
                    break;
                case Sprite2D sprite:
                    manager.AddDoProperty(sprite, "offset", sprite.Offset);
                    manager.AddUndoProperty(sprite, "offset", start.Value);
                    break;
                default:
                    // When the metadata is absent, the start value is used as the do value.
                    manager.AddDoMethod(node, "set_meta", "_edit_pivot_", node.GetMeta("_edit_pivot_", start.Value));
                    if (start.HadMetadata)
                        manager.AddUndoMethod(node, "set_meta", "_edit_pivot_", start.Value);
                    else
                        manager.AddUndoMethod(node, "remove_meta", "_edit_pivot_");
                    break;
            }
        }
        // Both directions call back into the viewport once the history step has been applied.
        manager.AddDoMethod(this, nameof(NotifyTransformHistoryApplied));
        manager.AddUndoMethod(this, nameof(NotifyTransformHistoryApplied));
        manager.CommitAction();
        ActivateSceneTransformHistoryDeferred();
    }
}
