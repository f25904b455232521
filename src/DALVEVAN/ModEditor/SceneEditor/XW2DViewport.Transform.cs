/*
 * Drags selected Control and Node2D nodes in the 2D viewport to move, rotate, scale or set a
 * pivot, with grid and smart snapping and one undo action per drag. StartQueuedDrag queues a drag
 * on press. BeginQueuedTransformDrag then records each top-most unlocked node's start state in
 * _dragStartStates. UpdateTransformDrag reapplies the transform on every pointer move, and
 * FinishTransformDrag commits the history and resets. Each update recomputes from the drag start
 * point and the recorded start states, so snapping and clamping never accumulate across frames.
 * World deltas reach each node's local position through the scene container, any CanvasLayer
 * preview transform and the parent's global transform.
 */
using Godot;
using DALVEVAN.ModEditor.Core;
using System;
using System.Collections.Generic;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>
/// 二维视口变换
/// </summary>
public partial class XW2DViewport
{
    /// <summary>
    /// Converts a displacement measured in scene-container world space into the local Position the
    /// node must have, starting from startLocalPosition. The delta goes through the container's
    /// transform into canvas space, back out of the CanvasLayer preview transform, then out of the
    /// parent's global transform. Returns false, leaving localTarget equal to startLocalPosition,
    /// for nodes that are not valid Control or Node2D items, for non-finite input, or when any of
    /// those transforms is singular and cannot be inverted.
    /// </summary>
    public bool TryResolveLocalPositionForWorldDelta(Node node, Vector2 startLocalPosition, Vector2 worldDelta, out Vector2 localTarget)
    {
        localTarget = startLocalPosition;
        if (node is not CanvasItem item
            || !GodotObject.IsInstanceValid(item)
            || node is not Control and not Node2D
            || _sceneContainer is null
            || !GodotObject.IsInstanceValid(_sceneContainer)
            || !startLocalPosition.IsFinite()
            || !worldDelta.IsFinite())
        {
            return false;
        }

        var sceneWorld = _sceneContainer.GetGlobalTransform();
        var canvasPreview = GetCanvasLayerPreviewTransformForItem(item);
        if (Mathf.IsZeroApprox(sceneWorld.Determinant()) || Mathf.IsZeroApprox(canvasPreview.Determinant()))
        {
            return false;
        }

        var sceneSpaceDelta = TransformVector(sceneWorld, worldDelta);
        var pointerDelta = InverseTransformVector(canvasPreview, sceneSpaceDelta);
        // Top-level items and items whose parent is not a CanvasItem are positioned in canvas
        // space, so no parent transform is undone for them.
        var parentGlobal = Transform2D.Identity;
        if (!item.TopLevel && item.GetParent() is CanvasItem parentItem)
        {
            parentGlobal = parentItem.GetGlobalTransform();
        }

        if (Mathf.IsZeroApprox(parentGlobal.Determinant()))
        {
            return false;
        }

        var localPositionDelta = InverseTransformVector(parentGlobal, pointerDelta);
        localTarget = startLocalPosition + localPositionDelta;
        // Inverting a nearly singular parent can produce infinite components, so finiteness is
        // checked again before reporting success.
        return localTarget.IsFinite();
    }

    /// <summary>
    /// Applies only the basis of the transform: subtracting Origin cancels the translation that
    /// transform * vector adds, which is what a delta needs. Example: scale 2 with origin (10,0)
    /// maps (1,1) to (12,2) - (10,0) = (2,2).
    /// </summary>
    private static Vector2 TransformVector(Transform2D transform, Vector2 vector) => transform * vector - transform.Origin;
    /// <summary>
    /// Same basis-only mapping through the affine inverse, turning a delta in the transform's
    /// output space back into its input space.
    /// </summary>
    private static Vector2 InverseTransformVector(Transform2D transform, Vector2 vector)
    {
        var inverse = transform.AffineInverse();
        return inverse * vector - inverse.Origin;
    }

    /// <summary>
    /// Maps each corner of a rect given in the item's local coordinates through the item's global
    /// transform, its CanvasLayer preview transform and the inverse container transform. All four
    /// corners are converted because rotation or skew means the mapped shape need not stay axis
    /// aligned.
    /// </summary>
    private Rect2 BuildWorldRectFromLocalRect(CanvasItem item, Rect2 localRect)
    {
        var canvasTransform = GetCanvasLayerPreviewTransformForItem(item) * item.GetGlobalTransform();
        var canvasTopLeft = canvasTransform * localRect.Position;
        var canvasTopRight = canvasTransform * (localRect.Position + new Vector2(localRect.Size.X, 0f));
        var canvasBottomRight = canvasTransform * (localRect.Position + localRect.Size);
        var canvasBottomLeft = canvasTransform * (localRect.Position + new Vector2(0f, localRect.Size.Y));

        var topLeft = CanvasToSceneWorld(canvasTopLeft);
        var topRight = CanvasToSceneWorld(canvasTopRight);
        var bottomRight = CanvasToSceneWorld(canvasBottomRight);
        var bottomLeft = CanvasToSceneWorld(canvasBottomLeft);
        return BuildRectFromPoints(topLeft, topRight, bottomRight, bottomLeft);
    }

    /// <summary>
    /// Like BuildWorldRectFromLocalRect, but the rect is already in the item's canvas coordinates,
    /// so only the CanvasLayer preview transform and the container inverse apply.
    /// </summary>
    private Rect2 BuildWorldRectFromCanvasRect(CanvasItem item, Rect2 canvasRect)
    {
        var canvasTransform = GetCanvasLayerPreviewTransformForItem(item);
        var topLeft = CanvasToSceneWorld(canvasTransform * canvasRect.Position);
        var topRight = CanvasToSceneWorld(canvasTransform * (canvasRect.Position + new Vector2(canvasRect.Size.X, 0f)));
        var bottomRight = CanvasToSceneWorld(canvasTransform * (canvasRect.Position + canvasRect.Size));
        var bottomLeft = CanvasToSceneWorld(canvasTransform * (canvasRect.Position + new Vector2(0f, canvasRect.Size.Y)));
        return BuildRectFromPoints(topLeft, topRight, bottomRight, bottomLeft);
    }

    /// <summary>
    /// Items with no CanvasLayer between them and the scene container get the identity; items
    /// inside one combine the viewport's layer preview transform with that layer's own Transform.
    /// </summary>
    private Transform2D GetCanvasLayerPreviewTransformForItem(CanvasItem item)
    {
        var canvasLayer = FindCanvasLayerAncestor(item);
        return !GodotObject.IsInstanceValid(canvasLayer)
            ? Transform2D.Identity
            : GetCanvasLayerPreviewTransform() * canvasLayer.Transform;
    }

    /// <summary>
    /// Walks from the node itself upward and stops before _sceneContainer or when the parent chain
    /// ends, so layers at or above the scene container are never returned.
    /// </summary>
    private CanvasLayer? FindCanvasLayerAncestor(Node? node)
    {
        for (var current = node; GodotObject.IsInstanceValid(current) && current != _sceneContainer; current = current.GetParent())
        {
            if (current is CanvasLayer canvasLayer)
            {
                return canvasLayer;
            }
        }

        return null;
    }

    /// <summary>
    /// With no valid container the canvas position is returned unchanged instead of being mapped
    /// into container space.
    /// </summary>
    private Vector2 CanvasToSceneWorld(Vector2 canvasPosition)
    {
        if (_sceneContainer is null || !GodotObject.IsInstanceValid(_sceneContainer))
        {
            return canvasPosition;
        }

        return _sceneContainer.GetGlobalTransform().AffineInverse() * canvasPosition;
    }

    /// <summary>
    /// Select also starts transform drags, which BeginQueuedTransformDrag turns into a move.
    /// </summary>
    private bool CanStartTransformDrag() => CurrentToolMode is ToolMode.Select or ToolMode.Move or ToolMode.Rotate or ToolMode.Scale or ToolMode.Pivot;

    /// <summary>
    /// Without appendSelection, a click on an already selected node keeps the whole selection, so a
    /// multi-selection survives pressing on one of its members; otherwise the selection is
    /// replaced. With appendSelection the node's membership is toggled.
    /// </summary>
    private void SelectNode(Node node, bool appendSelection = false)
    {
        var selection = XWEditorInterface.Instance?.GetEditorSelection();
        if (selection is null)
        {
            return;
        }

        if (!appendSelection)
        {
            if (!selection.IsSelected(node))
            {
                selection.Clear();
                selection.SelectNode(node);
            }
        }
        else if (selection.IsSelected(node))
        {
            selection.DeselectNode(node);
        }
        else
        {
            selection.SelectNode(node);
        }

        // The dock update, SelectionChanged and redraw run in every case, including after a
        // deselection; only a missing editor selection skips them.
        XWEditorInterface.Instance?.GetSceneTreeDock()?.SelectNode(node, false);
        EmitSignal(SignalName.SelectionChanged);
        QueueRedrawAll();
    }

    /// <summary>
    /// Adds the delta straight to each node's local Position without any space conversion, skipping
    /// locked nodes and anything that is neither a Control nor a Node2D.
    /// </summary>
    private void MoveSelectedBy(Vector2 delta)
    {
        var selectedNodes = XWEditorInterface.Instance?.GetEditorSelection()?.GetTransformableSelectedNodes() ?? [];

        foreach (var node in selectedNodes)
        {
            if (IsNodeLocked(node))
            {
                continue;
            }

            if (node is Control control)
            {
                control.Position += delta;
            }
            else if (node is Node2D node2D)
            {
                node2D.Position += delta;
            }
        }
    }

    /// <summary>
    /// Records the press point in view and world space and the current selection pivot, but
    /// captures no node states; those are taken only when BeginQueuedTransformDrag turns the queued
    /// press into a real drag.
    /// </summary>
    private void StartQueuedDrag(Vector2 viewPosition)
    {
        _dragMode = DragMode.DragQueued;
        _dragStartViewPosition = viewPosition;
        _dragCurrentViewPosition = viewPosition;
        _dragStartWorldPosition = ViewToWorld(viewPosition);
        _dragCurrentWorldPosition = _dragStartWorldPosition;
        _dragPivotWorldPosition = GetSelectionPivotWorldPosition();
        _dragStartStates.Clear();
    }

    private void BeginQueuedTransformDrag()
    {
        CaptureDragStartStates();
        // Pivot mode may continue with no captured nodes; every other mode abandons the drag when
        // nothing movable is selected.
        if (_dragStartStates.Count == 0 && CurrentToolMode != ToolMode.Pivot)
        {
            ResetDragMode();
            return;
        }

        if (_dragStartStates.Count > 0)
        {
            // Pivot and bounds are recomputed from the captured set, which leaves out locked nodes
            // and nodes under a selected ancestor, and the smart-snap targets are fixed for the
            // whole drag.
            _dragPivotWorldPosition = GetDragSelectionPivotWorldPosition();
            _dragStartSelectionBounds = GetDragSelectionBounds();
            BuildSmartSnapSession();
        }

        if (CurrentToolMode == ToolMode.Pivot)
        {
            CapturePivotStartStates();
        }

        // Both the Select and Move tool modes produce a move drag.
        _dragMode = CurrentToolMode switch
        {
            ToolMode.Rotate => DragMode.DragRotate,
            ToolMode.Scale => DragMode.DragScale,
            ToolMode.Pivot => DragMode.DragPivot,
            _ => DragMode.DragMove
        };
    }

    /// <summary>
    /// Called on each pointer move; every branch works from the drag start position and the
    /// recorded start states, so the result does not depend on how many updates came before.
    /// </summary>
    private void UpdateTransformDrag(Vector2 viewPosition, bool constrainToLocalAxis = false)
    {
        _dragCurrentViewPosition = viewPosition;
        _dragCurrentWorldPosition = ViewToWorld(viewPosition);

        switch (_dragMode)
        {
            case DragMode.DragMove:
                // Grid snap first aligns the selection pivot, then any MoveX/MoveY handle
                // restricts the delta to one axis, then the optional local-axis constraint and
                // smart snap apply.
                var moveDelta = ApplyGridSnap(_dragCurrentWorldPosition - _dragStartWorldPosition);
                if (_activeGizmoHandle is GizmoHandleType.MoveX or GizmoHandleType.MoveY)
                {
                    moveDelta = ConstrainActiveMoveDelta(moveDelta);
                }
                if (UseLocalSpace && constrainToLocalAxis)
                {
                    moveDelta = ConstrainDeltaToLocalAxis(moveDelta);
                }
                moveDelta = ApplySmartSnap(moveDelta);
                // Smart snap can change both components, so the handle constraint is applied again
                // after it.
                if (_activeGizmoHandle is GizmoHandleType.MoveX or GizmoHandleType.MoveY)
                {
                    moveDelta = ConstrainActiveMoveDelta(moveDelta);
                }
                ApplySelectionDelta(moveDelta);
                break;
            case DragMode.DragRotate:
                var rotationStartVector = _dragStartWorldPosition - _dragPivotWorldPosition;
                var rotationCurrentVector = _dragCurrentWorldPosition - _dragPivotWorldPosition;
                // The angle is measured only when both vectors from the pivot are longer than
                // about 0.03 world units (squared length 0.001), since direction is unstable that
                // close to the pivot.
                if (rotationStartVector.LengthSquared() > 0.001f && rotationCurrentVector.LengthSquared() > 0.001f)
                {
                    RotateSelectedBy(ApplyRotationSnap(rotationStartVector.AngleTo(rotationCurrentVector)));
                }
                break;
            case DragMode.DragScale:
                if (IsScaleHandle(_activeGizmoHandle))
                {
                    UpdateHandleScale(_dragCurrentWorldPosition, constrainToLocalAxis);
                    break;
                }

                // Distances are floored at 0.001 to avoid dividing by zero, and the ratio is
                // clamped to 0.01 through 100. Example: pressing 10 units from the pivot and
                // dragging to 25 units gives a factor of 2.5, which multiplies every start scale.
                var startDistance = Mathf.Max((_dragStartWorldPosition - _dragPivotWorldPosition).Length(), 0.001f);
                var currentDistance = Mathf.Max((_dragCurrentWorldPosition - _dragPivotWorldPosition).Length(), 0.001f);
                var scaleFactor = Mathf.Clamp(currentDistance / startDistance, 0.01f, 100f);
                ScaleSelectedBy(ApplyScaleSnap(scaleFactor));
                break;
            case DragMode.DragPivot:
                MovePivotTo(_dragCurrentWorldPosition);
                break;
        }
    }

    private void FinishTransformDrag()
    {
        // The undo action must be built before ResetDragMode, which clears the drag mode and start
        // states it reads.
        CommitTransformDragUndo();
        ResetDragMode();
        QueueRedrawAll();
    }

    /// <summary>
    /// Builds one undo action per drag from the captured start states and each node's current
    /// state; the new values are already applied live by the time this runs.
    /// </summary>
    private void CommitTransformDragUndo()
    {
        if (_dragMode == DragMode.DragPivot)
        {
            CommitPivotDragUndo();
            return;
        }

        // Queued or idle drags and drags with no captured nodes leave no history entry.
        if (_dragMode is not (DragMode.DragMove or DragMode.DragRotate or DragMode.DragScale) || _dragStartStates.Count == 0)
        {
            return;
        }

        var manager = XWEditorInterface.Instance?.GetUndoRedoManager();
        // Without a valid undo manager the drag's changes stay applied but unrecorded.
        if (!GodotObject.IsInstanceValid(manager))
        {
            return;
        }

        var actionName = _dragMode switch
        {
            DragMode.DragRotate => "旋转 2D 节点",
            DragMode.DragScale => "缩放 2D 节点",
            _ => "移动 2D 节点"
        };

        var changes = new List<(Node Node, DragTransformState StartState, DragTransformState EndState)>();

        foreach (var (node, startState) in _dragStartStates)
        {
            // Nodes freed during the drag or left unchanged are not recorded, and if none remain
            // no action is created.
            if (!TryGetTransformState(node, out var endState) || !HasTransformChanged(startState, endState))
            {
                continue;
            }

            changes.Add((node, startState, endState));
        }

        if (changes.Count == 0)
        {
            return;
        }

        // Position, scale and rotation are all recorded for each node whatever the drag mode, so
        // one undo restores the full start state.
        manager.CreateAction(actionName, historyId: CurrentSceneHistoryId());
        foreach (var (node, startState, endState) in changes)
        {
            manager.AddDoProperty(node, "position", endState.Position);
            manager.AddUndoProperty(node, "position", startState.Position);
            manager.AddDoProperty(node, "scale", endState.Scale);
            manager.AddUndoProperty(node, "scale", startState.Scale);
            manager.AddDoProperty(node, "rotation", endState.Rotation);
            manager.AddUndoProperty(node, "rotation", startState.Rotation);
        }

        // The same refresh callback is registered for do and undo, so the transform surface and
        // viewport redraw after either direction.
        manager.AddDoMethod(this, nameof(NotifyTransformHistoryApplied));
        manager.AddUndoMethod(this, nameof(NotifyTransformHistoryApplied));
        manager.CommitAction();
        ActivateSceneTransformHistoryDeferred();
    }

    /// <summary>
    /// Captures local position, scale and rotation plus the item's world origin, which group
    /// rotation and scaling measure from the pivot. Returns false for null or freed nodes and for
    /// nodes that are neither Control nor Node2D.
    /// </summary>
    private bool TryGetTransformState(Node? node, out DragTransformState state)
    {
        state = default;
        if (node is null || !GodotObject.IsInstanceValid(node))
        {
            return false;
        }

        if (node is Control control)
        {
            state = new DragTransformState(control.Position, control.Scale, control.Rotation, GetCanvasItemWorldOrigin(control));
            return true;
        }

        if (node is Node2D node2D)
        {
            state = new DragTransformState(node2D.Position, node2D.Scale, node2D.Rotation, GetCanvasItemWorldOrigin(node2D));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Registered by name with the undo manager, which calls it after applying or reverting a
    /// transform action.
    /// </summary>
    public void NotifyTransformHistoryApplied()
    {
        Editor?.RefreshDirectTransformSurface();
        QueueRedrawAll();
    }

    /// <summary>
    /// Waits two process frames and then makes the current scene's history active in the undo
    /// manager. If the scene history id changed in the meantime, such as after switching scenes,
    /// nothing is set.
    /// </summary>
    public async void ActivateSceneTransformHistoryDeferred()
    {
        var historyId = CurrentSceneHistoryId();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (historyId == CurrentSceneHistoryId())
        {
            XWEditorInterface.Instance?.GetUndoRedoManager()?.SetCurrentHistoryType(historyId);
        }
    }

    /// <summary>
    /// Returns the viewport to idle and clears every per-drag cache, including the active
    /// smart-snap lines and the gizmo state.
    /// </summary>
    private void ResetDragMode()
    {
        _dragMode = DragMode.None;
        _dragStartStates.Clear();
        _pivotStartStates.Clear();
        _activeSnapX = null;
        _activeSnapY = null;
        _smartSnapXTargets.Clear();
        _smartSnapYTargets.Clear();
        ResetGizmoState();
    }

    /// <summary>
    /// Collects valid, unlocked Control and Node2D nodes from the selection into a set, which also
    /// drops duplicates, then keeps only the top-most ones. Without that, a node whose ancestor is
    /// also selected would be moved twice: once by its parent and once by itself.
    /// </summary>
    private void CaptureDragStartStates()
    {
        _dragStartStates.Clear();
        var selectedNodes = new HashSet<Node>();
        foreach (var node in XWEditorInterface.Instance?.GetEditorSelection()?.GetTransformableSelectedNodes() ?? [])
        {
            if (node is not null && GodotObject.IsInstanceValid(node) && !IsNodeLocked(node) && node is Control or Node2D)
            {
                selectedNodes.Add(node);
            }
        }

        foreach (var node in selectedNodes)
        {
            // Ancestry is checked against the filtered set, so a locked selected ancestor does not
            // exclude its children.
            if (!HasSelectedTransformAncestor(node, selectedNodes) && TryGetTransformState(node, out var state))
            {
                _dragStartStates[node] = state;
            }
        }
    }

    /// <summary>
    /// True when any ancestor, not counting the node itself, is in the set; the walk ends at the
    /// tree root or at a freed parent.
    /// </summary>
    private static bool HasSelectedTransformAncestor(Node node, HashSet<Node> selectedNodes)
    {
        for (var parent = node?.GetParent(); parent is not null && GodotObject.IsInstanceValid(parent); parent = parent.GetParent())
        {
            if (selectedNodes.Contains(parent))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The same world delta is converted separately for each node from its start position through
    /// its own parent chain, so nodes under differently scaled or rotated parents move the same
    /// distance in world space.
    /// </summary>
    private void ApplySelectionDelta(Vector2 delta)
    {
        foreach (var (node, startState) in _dragStartStates)
        {
            if (!GodotObject.IsInstanceValid(node) || IsNodeLocked(node))
            {
                continue;
            }

            // Nodes whose transforms cannot be inverted stay where they are for this update.
            if (TryResolveLocalPositionForWorldDelta(node, startState.Position, delta, out var localTarget))
            {
                SetNodePosition(node, localTarget);
            }
        }
    }

    /// <summary>
    /// Uses the selection pivot recorded at drag start as the anchor, so the pivot, not the cursor,
    /// lands on the grid.
    /// </summary>
    private Vector2 ApplyGridSnap(Vector2 delta)
    {
        if (!GridSnapActive)
        {
            return delta;
        }

        return ApplyMoveSnap(_dragPivotWorldPosition, delta);
    }

    /// <summary>
    /// Snaps the anchor's destination to the grid shifted by GridOffset and returns the delta that
    /// takes the anchor there. Example: anchor (10,5), delta (20,0) and zero offset snap the point
    /// (30,5) by MoveSnapStep on each axis, and the result is that snapped point minus (10,5).
    /// </summary>
    private Vector2 ApplyMoveSnap(Vector2 startWorldAnchor, Vector2 delta)
    {
        if (!GridSnapActive)
        {
            return delta;
        }

        var targetPivot = startWorldAnchor + delta;
        var snappedPivot = new Vector2(
            SnapValue(targetPivot.X - GridOffset.X, MoveSnapStep.X) + GridOffset.X,
            SnapValue(targetPivot.Y - GridOffset.Y, MoveSnapStep.Y) + GridOffset.Y);
        return snappedPivot - startWorldAnchor;
    }

    /// <summary>
    /// Rotation steps are given in degrees but angles here are radians; a step of zero or less
    /// turns rotation snapping off.
    /// </summary>
    private float ApplyRotationSnap(float angleDelta)
    {
        if (!GridSnapActive || RotationSnapStepDegrees <= 0f)
        {
            return angleDelta;
        }

        var step = Mathf.DegToRad(RotationSnapStepDegrees);
        return SnapValue(angleDelta, step);
    }

    /// <summary>
    /// Snaps the change from 1 rather than the factor itself, so steps are relative to the start
    /// scale, and the result is floored at 0.01. Example: step 0.1 and factor 1.23 snap 0.23 by 0.1
    /// before 1 is added back.
    /// </summary>
    private float ApplyScaleSnap(float scaleFactor)
    {
        if (!GridSnapActive || ScaleSnapStep <= 0f)
        {
            return scaleFactor;
        }

        return Mathf.Max(0.01f, 1f + SnapValue(scaleFactor - 1f, ScaleSnapStep));
    }

    /// <summary>
    /// Public wrappers that expose the private snap rules to tests.
    /// </summary>
    public Vector2 TestApplyGridSnapToWorld(Vector2 worldPosition) => ApplyGridSnapToWorld(worldPosition);
    public Vector2 TestApplyMoveSnap(Vector2 startWorldAnchor, Vector2 delta) => ApplyMoveSnap(startWorldAnchor, delta);
    public float TestApplyRotationSnap(float angleDeltaRadians) => ApplyRotationSnap(angleDeltaRadians);
    public float TestApplyScaleSnap(float scaleFactor) => ApplyScaleSnap(scaleFactor);

    /// <summary>
    /// Merges the world rects of all captured nodes; with none, a zero-size rect at the drag start
    /// point is returned.
    /// </summary>
    private Rect2 GetDragSelectionBounds()
    {
        var hasBounds = false;
        var bounds = default(Rect2);

        foreach (var node in _dragStartStates.Keys)
        {
            if (node is not CanvasItem item || !GodotObject.IsInstanceValid(item))
            {
                continue;
            }

            var itemBounds = GetWorldRectForItem(item);
            bounds = hasBounds ? bounds.Merge(itemBounds) : itemBounds;
            hasBounds = true;
        }

        return hasBounds ? bounds : new Rect2(_dragStartWorldPosition, Vector2.Zero);
    }

    /// <summary>
    /// For a single dragged node, projects the delta onto the node's normalised X and Y axes,
    /// including any CanvasLayer preview transform, and keeps only the larger projection. Example:
    /// a node rotated 90 degrees has X axis (0,1) and Y axis (-1,0); delta (3,5) projects to 5 and
    /// -3, so (0,5) is returned.
    /// </summary>
    private Vector2 ConstrainDeltaToLocalAxis(Vector2 delta)
    {
        // Several nodes, or a delta shorter than 0.01 units, pass through unchanged.
        if (_dragStartStates.Count != 1 || delta.LengthSquared() <= 0.0001f)
        {
            return delta;
        }

        // Reads the single captured node; if it is no longer valid the delta is returned
        // unchanged.
        foreach (var node in _dragStartStates.Keys)
        {
            if (node is not CanvasItem item || !GodotObject.IsInstanceValid(item))
            {
                break;
            }

            var globalTransform = GetCanvasLayerPreviewTransformForItem(item) * item.GetGlobalTransform();
            var xAxis = globalTransform.X.Normalized();
            var yAxis = globalTransform.Y.Normalized();
            var xComponent = delta.Dot(xAxis);
            var yComponent = delta.Dot(yAxis);
            return Mathf.Abs(xComponent) >= Mathf.Abs(yComponent)
                ? xAxis * xComponent
                : yAxis * yComponent;
        }

        return delta;
    }

    /// <summary>
    /// Shifts the delta so that the start bounds' left edge, centre or right edge, and separately
    /// its top, centre or bottom, lands on the nearest target within the threshold. The chosen
    /// targets are recorded in _activeSnapX and _activeSnapY.
    /// </summary>
    private Vector2 ApplySmartSnap(Vector2 delta)
    {
        // Cleared on every call, so a snap line disappears once the bounds move out of range.
        _activeSnapX = null;
        _activeSnapY = null;

        if (!SmartSnapActive || _dragStartStates.Count == 0)
        {
            return delta;
        }

        // The threshold is converted by dividing by Zoom; for example, 8 at zoom 2 allows 4 world
        // units. Zoom is floored at 0.001 to avoid dividing by zero.
        var thresholdWorld = SmartSnapThreshold / Mathf.Max(Zoom, 0.001f);
        var xAnchors = new[]
        {
            _dragStartSelectionBounds.Position.X + delta.X,
            _dragStartSelectionBounds.GetCenter().X + delta.X,
            _dragStartSelectionBounds.End.X + delta.X
        };
        var yAnchors = new[]
        {
            _dragStartSelectionBounds.Position.Y + delta.Y,
            _dragStartSelectionBounds.GetCenter().Y + delta.Y,
            _dragStartSelectionBounds.End.Y + delta.Y
        };

        if (TryFindBestSnap(xAnchors, _smartSnapXTargets, thresholdWorld, out var correctionX, out var targetX))
        {
            delta.X += correctionX;
            _activeSnapX = targetX;
        }

        if (TryFindBestSnap(yAnchors, _smartSnapYTargets, thresholdWorld, out var correctionY, out var targetY))
        {
            delta.Y += correctionY;
            _activeSnapY = targetY;
        }

        return delta;
    }

    /// <summary>
    /// Gathers snap targets once when the drag begins: the guides, the origin, half the project's
    /// configured viewport size, and the edges and centres of every visible item outside the
    /// dragged selection. The lists stay fixed until ResetDragMode clears them.
    /// </summary>
    private void BuildSmartSnapSession()
    {
        _smartSnapXTargets.Clear();
        _smartSnapYTargets.Clear();

        if (!SmartSnapActive)
        {
            return;
        }

        _smartSnapXTargets.AddRange(_verticalGuides);
        _smartSnapYTargets.AddRange(_horizontalGuides);
        _smartSnapXTargets.Add(0f);
        _smartSnapYTargets.Add(0f);

        // The project settings are cast to int; a zero or negative size adds no centre line.
        var viewportWidth = (int)ProjectSettings.GetSetting("display/window/size/viewport_width");
        var viewportHeight = (int)ProjectSettings.GetSetting("display/window/size/viewport_height");
        if (viewportWidth > 0)
        {
            _smartSnapXTargets.Add(viewportWidth * 0.5f);
        }

        if (viewportHeight > 0)
        {
            _smartSnapYTargets.Add(viewportHeight * 0.5f);
        }

        CollectSmartSnapTargets(_sceneInstance, _smartSnapXTargets, _smartSnapYTargets);
    }

    /// <summary>
    /// Recurses through the scene instance; the Visible check applies only to the item itself, so
    /// children of a hidden item are still visited and may add targets.
    /// </summary>
    private void CollectSmartSnapTargets(Node? node, List<float> xTargets, List<float> yTargets)
    {
        if (node is null || !GodotObject.IsInstanceValid(node))
        {
            return;
        }

        // Items that move with the drag are excluded so the selection cannot snap to itself.
        if (node is CanvasItem item && item.Visible && !BelongsToDraggedSelection(node))
        {
            var rect = GetWorldRectForItem(item);
            xTargets.Add(rect.Position.X);
            xTargets.Add(rect.GetCenter().X);
            xTargets.Add(rect.End.X);
            yTargets.Add(rect.Position.Y);
            yTargets.Add(rect.GetCenter().Y);
            yTargets.Add(rect.End.Y);
        }

        foreach (var child in node.GetChildren(false))
        {
            CollectSmartSnapTargets(child, xTargets, yTargets);
        }
    }

    /// <summary>
    /// True for a captured node and for any descendant of one, since descendants move with it.
    /// </summary>
    private bool BelongsToDraggedSelection(Node? node)
    {
        for (var current = node; current is not null && GodotObject.IsInstanceValid(current); current = current.GetParent())
        {
            if (_dragStartStates.ContainsKey(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Compares every moving value with every target and keeps the closest pair, returning the
    /// correction that moves that value onto the target. Example: anchors 100, 150 and 200 with
    /// target 196 and threshold 8 give distance 4, so correction is -4 and target is 196. With no
    /// hit, both outputs stay 0.
    /// </summary>
    private static bool TryFindBestSnap(IReadOnlyList<float> movingValues, IReadOnlyList<float> targets, float threshold, out float correction, out float target)
    {
        correction = 0f;
        target = 0f;
        // Starting just above the threshold lets a distance exactly equal to it still win; because
        // only strictly smaller distances replace the best, the first pair found wins ties.
        var bestDistance = threshold + 0.001f;

        foreach (var movingValue in movingValues)
        {
            foreach (var candidate in targets)
            {
                var distance = Mathf.Abs(candidate - movingValue);
                if (distance >= bestDistance)
                {
                    continue;
                }

                bestDistance = distance;
                correction = candidate - movingValue;
                target = candidate;
            }
        }

        return bestDistance <= threshold;
    }

    /// <summary>
    /// Each call restores the start position and sets the start rotation plus the angle, so
    /// rotation is absolute from the drag start. A single node turns about its own origin; with
    /// several, each origin also orbits the group pivot. Example: pivot (0,0), origin (10,0) and
    /// angle pi/2 move the origin to (0,10).
    /// </summary>
    private void RotateSelectedBy(float angleDelta)
    {
        var rotateSelectionAroundGroup = _dragStartStates.Count > 1;
        foreach (var (node, startState) in _dragStartStates)
        {
            if (!GodotObject.IsInstanceValid(node) || IsNodeLocked(node))
            {
                continue;
            }

            SetNodePosition(node, startState.Position);
            SetNodeRotation(node, startState.Rotation + angleDelta);
            if (rotateSelectionAroundGroup && node is CanvasItem canvasItem)
            {
                var rotatedWorldOrigin = _dragPivotWorldPosition + (startState.WorldOrigin - _dragPivotWorldPosition).Rotated(angleDelta);
                var currentWorldOrigin = GetCanvasItemWorldOrigin(canvasItem);
                // The world offset from the restored origin to the rotated one becomes a local
                // position measured from the start position.
                if (TryResolveLocalPositionForWorldDelta(node, startState.Position, rotatedWorldOrigin - currentWorldOrigin, out var localTarget))
                {
                    SetNodePosition(node, localTarget);
                }
            }
        }
    }

    /// <summary>
    /// Follows the same scheme as RotateSelectedBy: each node gets its start scale times the
    /// factor, and with several nodes each origin's offset from the pivot is scaled too. Example:
    /// pivot (0,0), origin (10,0) and factor 2 put the origin at (20,0).
    /// </summary>
    private void ScaleSelectedBy(float scaleFactor)
    {
        var scaleSelectionAroundGroup = _dragStartStates.Count > 1;
        foreach (var (node, startState) in _dragStartStates)
        {
            if (!GodotObject.IsInstanceValid(node) || IsNodeLocked(node))
            {
                continue;
            }

            var scaledScale = startState.Scale * scaleFactor;
            SetNodePosition(node, startState.Position);
            SetNodeScale(node, scaledScale);
            if (scaleSelectionAroundGroup && node is CanvasItem canvasItem)
            {
                var scaledWorldOrigin = _dragPivotWorldPosition + (startState.WorldOrigin - _dragPivotWorldPosition) * scaleFactor;
                var currentWorldOrigin = GetCanvasItemWorldOrigin(canvasItem);
                if (TryResolveLocalPositionForWorldDelta(node, startState.Position, scaledWorldOrigin - currentWorldOrigin, out var localTarget))
                {
                    SetNodePosition(node, localTarget);
                }
            }
        }
    }

    /// <summary>
    /// These setters act only on Control and Node2D; other node types are left untouched.
    /// </summary>
    private static void SetNodePosition(Node node, Vector2 position)
    {
        if (node is Control control)
        {
            control.Position = position;
        }
        else if (node is Node2D node2D)
        {
            node2D.Position = position;
        }
    }

    private static void SetNodeRotation(Node node, float rotation)
    {
        if (node is Control control)
        {
            control.Rotation = rotation;
        }
        else if (node is Node2D node2D)
        {
            node2D.Rotation = rotation;
        }
    }

    private static void SetNodeScale(Node node, Vector2 scale)
    {
        if (node is Control control)
        {
            control.Scale = scale;
        }
        else if (node is Node2D node2D)
        {
            node2D.Scale = scale;
        }
    }

    /// <summary>
    /// Unlike the other drag operations, this works on the live selection rather than the captured
    /// start states. Controls get a local PivotOffset and Sprite2D nodes a local Offset; any other
    /// node stores the world position itself in the _edit_pivot_ meta entry.
    /// </summary>
    private void MovePivotTo(Vector2 worldPosition)
    {
        foreach (var node in XWEditorInterface.Instance?.GetEditorSelection()?.GetTransformableSelectedNodes() ?? [])
        {
            if (!GodotObject.IsInstanceValid(node) || IsNodeLocked(node))
            {
                continue;
            }

            if (node is Control control)
            {
                control.PivotOffset = SceneWorldToItemLocal(control, worldPosition);
            }
            else if (node is Sprite2D sprite)
            {
                sprite.Offset = SceneWorldToItemLocal(sprite, worldPosition);
            }
            else
            {
                node.SetMeta("_edit_pivot_", worldPosition);
            }
        }
    }

    /// <summary>
    /// Maps the point through the viewport's layer preview transform, then through the inverse of
    /// the item's combined preview and global transform, giving coordinates in the item's local
    /// space.
    /// </summary>
    private Vector2 SceneWorldToItemLocal(CanvasItem item, Vector2 worldPosition) =>
        (GetCanvasLayerPreviewTransformForItem(item) * item.GetGlobalTransform()).AffineInverse()
            * (GetCanvasLayerPreviewTransform() * worldPosition);

    /// <summary>
    /// Records each captured node's pivot value before a pivot drag. The flag is true only for
    /// other node types that already had an _edit_pivot_ meta entry, so a missing entry can be told
    /// apart from a zero value.
    /// </summary>
    private void CapturePivotStartStates()
    {
        _pivotStartStates.Clear();
        foreach (var node in _dragStartStates.Keys)
        {
            if (node is Control control)
            {
                _pivotStartStates[node] = new PivotTransformState(control.PivotOffset, false);
            }
            else if (node is Sprite2D sprite)
            {
                _pivotStartStates[node] = new PivotTransformState(sprite.Offset, false);
            }
            else
            {
                _pivotStartStates[node] = new PivotTransformState(node.HasMeta("_edit_pivot_") ? node.GetMeta("_edit_pivot_").AsVector2() : Vector2.Zero, node.HasMeta("_edit_pivot_"));
            }
        }
    }
}
