/*
 * Loads one scene at a time into an inner SubViewport and turns this control's input into editing.
 * A left press picks the top-most item, selects it and queues a drag, which only begins after the
 * pointer moves past DragStartDistance; release either cancels the queued drag or finishes the
 * real one. Arrow keys reuse the same drag path to nudge. Dropped files become a
 * DroppedResourceBatch keyed by id, so undo and redo can detach and re-add the same node objects
 * until OpenScene frees whatever is still detached.
 */
using System.Collections.Generic;
using Godot;
using DALVEVAN.ModEditor.Core;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>
/// The opened scene and the viewport's input: press selects and starts a drag, motion drags,
/// release records it; arrow keys nudge; files dropped from the project list join the scene.
/// </summary>
public partial class XW2DViewport
{
    /// <summary>
    /// Emitted with the scene root on open, and after a dropped batch is applied or reverted.
    /// </summary>
    [Signal] public delegate void SceneChangedEventHandler(Node sceneRoot);

    /// <summary>Pixels the pointer moves before a press becomes a drag.</summary>
    private const float DragStartDistance = 4f;

    /// <summary>
    /// The scene lives in an inner SubViewport that fills this control, so its canvas positions
    /// are this control's local positions (what ViewToWorld takes).
    /// </summary>
    public override void _Ready()
    {
        // Ignoring the mouse lets clicks reach _GuiInput. Drawing behind the parent keeps the
        // selection overlay from _Draw above the scene.
        var viewportContainer = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore, ShowBehindParent = true };
        var subViewport = new SubViewport();
        _sceneContainer = new Node2D();
        subViewport.AddChild(_sceneContainer);
        viewportContainer.AddChild(subViewport);
        AddChild(viewportContainer);
        viewportContainer.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        ClipContents = true;
        // Click focus is what lets the arrow keys and Shift shortcuts arrive after the viewport is
        // clicked.
        FocusMode = FocusModeEnum.Click;
    }

    /// <summary>Shows the scene at path in place of the open one, with its own undo history.</summary>
    public void OpenScene(string path)
    {
        if (GodotObject.IsInstanceValid(_sceneInstance))
            _sceneInstance.QueueFree();
        // Unapplied batch nodes sit outside any tree, so nothing else frees them. Applied ones go
        // away with the scene instance.
        foreach (var batch in _droppedResourceBatches.Values)
            if (!batch.Applied)
                foreach (var node in batch.Nodes)
                    node.Free();
        _droppedResourceBatches.Clear();
        ResetDragMode();
        XWEditorInterface.Instance?.GetEditorSelection()?.Clear();
        // Ignoring the cache reads the scene fresh from disk instead of reusing an already loaded
        // copy.
        _sceneInstance = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Ignore).Instantiate();
        _sceneContainer.AddChild(_sceneInstance);
        XWEditorInterface.Instance?.GetUndoRedoManager()?.SetCurrentHistoryType(CurrentSceneHistoryId());
        EmitSignal(SignalName.SceneChanged, _sceneInstance);
        EmitSignal(SignalName.SelectionChanged);
        QueueRedrawAll();
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // Shift is passed through to SelectNode. Clicking empty space without Shift clears the
            // selection.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
                var node = PickNodeAt(press.Position);
                if (node != null)
                {
                    SelectNode(node, press.ShiftPressed);
                    if (CanStartTransformDrag())
                        StartQueuedDrag(press.Position);
                }
                else if (!press.ShiftPressed)
                {
                    XWEditorInterface.Instance?.GetEditorSelection()?.Clear();
                    EmitSignal(SignalName.SelectionChanged);
                    QueueRedrawAll();
                }
                break;
            // A release while the drag is still queued was only a click, so nothing is recorded.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }:
                if (_dragMode == DragMode.DragQueued)
                    ResetDragMode();
                else if (_dragMode != DragMode.None)
                    FinishTransformDrag();
                break;
            case InputEventMouseMotion motion:
                EmitSignal(SignalName.MousePositionChanged, ViewToWorld(motion.Position));
                // For example, a press at (10,10) stays queued at (13,12), which is about 3.6 px
                // away. Motion to (13,14), 5 px away, starts the drag.
                if (_dragMode == DragMode.DragQueued && motion.Position.DistanceTo(_dragStartViewPosition) > DragStartDistance)
                    BeginQueuedTransformDrag();
                if (_dragMode is DragMode.None or DragMode.DragQueued)
                    return;
                UpdateTransformDrag(motion.Position, motion.ShiftPressed);
                QueueRedrawAll();
                break;
            // Echo is not filtered here, so holding an arrow key repeats the nudge.
            case InputEventKey { Pressed: true, Keycode: Key.Left or Key.Right or Key.Up or Key.Down } key:
                NudgeSelection(key.Keycode switch { Key.Left => Vector2.Left, Key.Right => Vector2.Right, Key.Up => Vector2.Up, _ => Vector2.Down });
                break;
            // Godot's own shortcuts for grid and smart snapping.
            case InputEventKey { Pressed: true, Echo: false, Keycode: Key.G, ShiftPressed: true }:
                GridSnapActive = !GridSnapActive;
                break;
            case InputEventKey { Pressed: true, Echo: false, Keycode: Key.S, ShiftPressed: true }:
                SmartSnapActive = !SmartSnapActive;
                break;
            // Unhandled events return before AcceptEvent, so they keep propagating.
            default:
                return;
        }
        AcceptEvent();
    }

    /// <summary>One pixel, or one grid step while grid snapping; each nudge is one undo action.</summary>
    private void NudgeSelection(Vector2 direction)
    {
        // Capturing start states and setting DragMove lets FinishTransformDrag record the nudge
        // the same way it records a mouse drag.
        CaptureDragStartStates();
        _dragMode = DragMode.DragMove;
        MoveSelectedBy(direction * (GridSnapActive ? MoveSnapStep : Vector2.One));
        FinishTransformDrag();
    }

    /// <summary>The last drawn (top-most) visible 2D item whose bounds hold the point.</summary>
    private Node PickNodeAt(Vector2 viewPosition)
    {
        var world = ViewToWorld(viewPosition);
        var hits = new List<CanvasItem>();
        void Collect(Node node)
        {
            // The bounds grow by 4 screen pixels converted to world units: 2 units at zoom 2.
            // Clamping the zoom avoids dividing by zero.
            if (node is CanvasItem item and (Control or Node2D) && item.IsVisibleInTree()
                && GetWorldRectForItem(item).Grow(DragStartDistance / Mathf.Max(Zoom, 0.001f)).HasPoint(world))
                hits.Add(item);
            foreach (var child in node.GetChildren())
                Collect(child);
        }
        if (GodotObject.IsInstanceValid(_sceneInstance))
            Collect(_sceneInstance);
        // Pre-order traversal adds parents before their children and earlier siblings before later
        // ones, so the last hit is the item drawn last.
        return hits.Count > 0 ? hits[^1] : null;
    }

    public override void _Draw()
    {
        if (!GodotObject.IsInstanceValid(_sceneContainer))
            return;
        // The selection rects are world rects, so drawing goes through the scene container's
        // transform. It is reset afterwards so later drawing uses view coordinates.
        DrawSetTransformMatrix(_sceneContainer.GetGlobalTransform());
        foreach (var node in XWEditorInterface.Instance?.GetEditorSelection()?.GetTransformableSelectedNodes() ?? [])
        {
            var rect = GetWorldRectForItem((CanvasItem)node);
            DrawRect(rect, _selectionFillColor);
            DrawRect(rect, _selectionColor, false);
        }
        DrawSetTransformMatrix(Transform2D.Identity);
    }

    /// <summary>Project files dragged from the list, in Godot's own "files" drag format.</summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        GodotObject.IsInstanceValid(_sceneInstance) && data.VariantType == Variant.Type.Dictionary
        && data.AsGodotDictionary().TryGetValue("files", out var files) && files.VariantType == Variant.Type.PackedStringArray;

    /// <summary>Images become Sprite2Ds and scenes instances, under the scene root at the drop point; one undo action.</summary>
    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var batch = new DroppedResourceBatch { HistoryId = CurrentSceneHistoryId(), Parent = _sceneInstance };
        var world = ViewToWorld(atPosition);
        // Every dropped file gets the same drop point.
        foreach (string path in data.AsGodotDictionary()["files"].AsStringArray())
        {
            // Extensions are compared case-sensitively. Unknown types, scenes that fail to load
            // and unreadable images yield null and are skipped.
            Node node = path.GetExtension() switch
            {
                "tscn" => ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Ignore)?.Instantiate(),
                "png" when Image.LoadFromFile(path) is { } image => new Sprite2D { Name = path.GetFile().GetBaseName(), Texture = ImageTexture.CreateFromImage(image) },
                _ => null
            };
            if (node == null)
                continue;
            batch.Nodes.Add(node);
            batch.WorldPositions.Add(world);
        }
        var manager = XWEditorInterface.Instance?.GetUndoRedoManager();
        if (batch.Nodes.Count == 0 || manager == null)
            return;
        // The undo methods take the batch id rather than the batch object, and the dictionary
        // keeps the nodes alive between undo and redo.
        long id = _nextDroppedResourceBatchId++;
        _droppedResourceBatches[id] = batch;
        manager.CreateAction("放入资源", historyId: batch.HistoryId);
        // Committing runs the do method, so the nodes enter the scene here.
        manager.AddDoMethod(this, nameof(ApplyDroppedResourceBatch), id);
        manager.AddUndoMethod(this, nameof(RevertDroppedResourceBatch), id);
        manager.CommitAction();
        manager.SetCurrentHistoryType(batch.HistoryId);
    }

    /// <summary>Adds the batch's nodes to its parent at their drop points (do and redo).</summary>
    public void ApplyDroppedResourceBatch(long id)
    {
        // The Applied flag stops a second apply from adding the same nodes twice.
        if (!_droppedResourceBatches.TryGetValue(id, out var batch) || batch.Applied || !GodotObject.IsInstanceValid(batch.Parent))
            return;
        for (int i = 0; i < batch.Nodes.Count; i++)
        {
            var node = batch.Nodes[i];
            // A readable name gives each added node a unique name among its siblings.
            batch.Parent.AddChild(node, true);
            // Setting the owner to the scene root makes the node part of the saved scene.
            node.Owner = _sceneInstance;
            // WorldOrigin is where the node sits right after it is added. The delta from there to
            // the drop point is turned into a local position.
            if (TryGetTransformState(node, out var state) && TryResolveLocalPositionForWorldDelta(node, state.Position, batch.WorldPositions[i] - state.WorldOrigin, out var local))
                SetNodePosition(node, local);
        }
        batch.Applied = true;
        EmitSignal(SignalName.SceneChanged, _sceneInstance);
        QueueRedrawAll();
    }

    /// <summary>Takes the batch's nodes out of the scene again (undo); they are kept for redo.</summary>
    public void RevertDroppedResourceBatch(long id)
    {
        if (!_droppedResourceBatches.TryGetValue(id, out var batch) || !batch.Applied)
            return;
        var selection = XWEditorInterface.Instance?.GetEditorSelection();
        foreach (var node in batch.Nodes)
        {
            // Deselecting first keeps the selection from holding nodes that have been taken out of
            // the tree.
            selection?.DeselectNode(node);
            node.GetParent()?.RemoveChild(node);
        }
        batch.Applied = false;
        EmitSignal(SignalName.SceneChanged, _sceneInstance);
        EmitSignal(SignalName.SelectionChanged);
        QueueRedrawAll();
    }
}
