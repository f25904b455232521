/*
 * Declares the viewport's snap settings and the per-drag state shared with the transform code:
 * pointer positions, the pivot, captured start states, start bounds, and the guide and smart-snap
 * target lists.
 */
using Godot;
using System.Collections.Generic;
using DALVEVAN.ModEditor.Core;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>
/// 二维视口
/// </summary>
public partial class XW2DViewport : Control
{
    public bool SmartSnapActive { get; set; }
    public bool GridSnapActive { get; set; }
    public bool UseLocalSpace { get; set; }
    /// <summary>
    /// Grid step in world units per axis; ApplyMoveSnap snaps each coordinate to it after removing
    /// GridOffset.
    /// </summary>
    public Vector2 MoveSnapStep { get; set; } = new(24f, 24f);
    public float RotationSnapStepDegrees { get; set; } = 15f;
    public float ScaleSnapStep { get; set; } = 0.1f;
    /// <summary>
    /// Compared against distances after dividing by Zoom on each drag update.
    /// </summary>
    public float SmartSnapThreshold { get; set; } = 8f;

    private Node2D _sceneContainer = null!;
    private Node _sceneInstance = null!;
    private DragMode _dragMode = DragMode.None;
    private Vector2 _dragStartViewPosition;
    private Vector2 _dragCurrentViewPosition;
    private Vector2 _dragStartWorldPosition;
    private Vector2 _dragCurrentWorldPosition;
    private Vector2 _dragPivotWorldPosition;
    private float? _activeSnapX;
    private float? _activeSnapY;
    private Rect2 _dragStartSelectionBounds;
    private GizmoHandleType _activeGizmoHandle = GizmoHandleType.None;
    /// <summary>
    /// Keyed by the top-most dragged nodes; filled when a drag begins and cleared by ResetDragMode.
    /// </summary>
    private readonly Dictionary<Node, DragTransformState> _dragStartStates = new();
    private readonly Dictionary<Node, PivotTransformState> _pivotStartStates = new();
    private readonly List<float> _verticalGuides = [];
    private readonly List<float> _horizontalGuides = [];
    private readonly List<float> _smartSnapXTargets = [];
    private readonly List<float> _smartSnapYTargets = [];
}
