/*
 * Holds the state of the 2D scene viewport: fixed groups of gizmo handles, three Godot signals,
 * the view and grid settings, the drawing colours, the indices for point, guide and list editing,
 * the snapping steps, and small nested types that snapshot transforms or track nodes made from
 * dropped resources. The class's methods read and change these fields.
 */
using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>
/// 2D 场景正式视口。负责承载内部 SubViewport、场景实例以及顶部/左侧/右下覆盖元素。
/// </summary>
public partial class XW2DViewport : Control
{
    /// <summary>
    /// Eight scale handles in clockwise order from the top-left corner: corners and edge midpoints
    /// alternate.
    /// </summary>
    private static readonly GizmoHandleType[] ScaleHandles =
    [
        GizmoHandleType.ScaleTopLeft,
        GizmoHandleType.ScaleTop,
        GizmoHandleType.ScaleTopRight,
        GizmoHandleType.ScaleRight,
        GizmoHandleType.ScaleBottomRight,
        GizmoHandleType.ScaleBottom,
        GizmoHandleType.ScaleBottomLeft,
        GizmoHandleType.ScaleLeft
    ];

    /// <summary>
    /// Only the four corners, in the same clockwise order starting top-left.
    /// </summary>
    private static readonly GizmoHandleType[] AnchorHandles =
    [
        GizmoHandleType.AnchorTopLeft,
        GizmoHandleType.AnchorTopRight,
        GizmoHandleType.AnchorBottomRight,
        GizmoHandleType.AnchorBottomLeft
    ];

    /// <summary>
    /// Same clockwise order as ScaleHandles, so index i names the same spot on the box in both
    /// arrays.
    /// </summary>
    private static readonly GizmoHandleType[] ControlSizeHandles =
    [
        GizmoHandleType.ControlSizeTopLeft,
        GizmoHandleType.ControlSizeTop,
        GizmoHandleType.ControlSizeTopRight,
        GizmoHandleType.ControlSizeRight,
        GizmoHandleType.ControlSizeBottomRight,
        GizmoHandleType.ControlSizeBottom,
        GizmoHandleType.ControlSizeBottomLeft,
        GizmoHandleType.ControlSizeLeft
    ];

    /// <summary>
    /// Fifteen handles: the eight ControlSizeHandles, then the four AnchorHandles, then three move
    /// handles. It is a separate literal, so a handle added to either group must also be added
    /// here.
    /// </summary>
    private static readonly GizmoHandleType[] SelectControlHandles =
    [
        GizmoHandleType.ControlSizeTopLeft,
        GizmoHandleType.ControlSizeTop,
        GizmoHandleType.ControlSizeTopRight,
        GizmoHandleType.ControlSizeRight,
        GizmoHandleType.ControlSizeBottomRight,
        GizmoHandleType.ControlSizeBottom,
        GizmoHandleType.ControlSizeBottomLeft,
        GizmoHandleType.ControlSizeLeft,
        GizmoHandleType.AnchorTopLeft,
        GizmoHandleType.AnchorTopRight,
        GizmoHandleType.AnchorBottomRight,
        GizmoHandleType.AnchorBottomLeft,
        GizmoHandleType.MoveX,
        GizmoHandleType.MoveY,
        GizmoHandleType.MoveFree
    ];

    /// <summary>
    /// Godot requires signal delegates to end in EventHandler and exposes each signal under the
    /// name without that suffix, such as ZoomChanged.
    /// </summary>
    [Signal] public delegate void ZoomChangedEventHandler();
    [Signal] public delegate void SelectionChangedEventHandler();
    [Signal] public delegate void MousePositionChangedEventHandler(Vector2 position);

    /// <summary>
    /// Zoom and ViewOffset have private setters, so code outside the class cannot change the view
    /// directly.
    /// </summary>
    public float Zoom { get; private set; } = 1f;
    public Vector2 ViewOffset { get; private set; } = Vector2.Zero;
    public Vector2 GridOffset { get; set; } = Vector2.Zero;
    public Vector2 GridStep { get; set; } = new(8, 8);
    public Vector2I PrimaryGridStep { get; set; } = new(8, 8);
    /// <summary>
    /// Starts as ShowWhenSnapping, and only this class can change it.
    /// </summary>
    public GridVisibility GridMode { get; private set; } = GridVisibility.ShowWhenSnapping;
    public bool ShowRulers { get; set; } = true;
    public bool ShowGuides { get; set; } = true;
    public bool ShowOrigin { get; set; } = true;
    public bool ShowViewportRect { get; set; } = true;

    /// <summary>
    /// Both grid colours are white and differ only in alpha. Major lines at 0.095 are about twice
    /// as visible as minor lines at 0.045.
    /// </summary>
    private readonly Color _gridMinorColor = new(1f, 1f, 1f, 0.045f);
    private readonly Color _gridMajorColor = new(1f, 1f, 1f, 0.095f);
    private readonly Color _axisXColor = new(0.95f, 0.35f, 0.35f, 0.55f);
    private readonly Color _axisYColor = new(0.35f, 0.95f, 0.45f, 0.55f);
    /// <summary>
    /// The selection and box-selection colours share one RGB and differ only in alpha. The box fill
    /// is 0.18 and the selection fill is 0.12.
    /// </summary>
    private readonly Color _selectionColor = new(0.337f, 0.62f, 1f, 0.95f);
    private readonly Color _selectionFillColor = new(0.337f, 0.62f, 1f, 0.12f);
    private readonly Color _boxSelectionFillColor = new(0.337f, 0.62f, 1f, 0.18f);
    private readonly Color _boxSelectionStrokeColor = new(0.337f, 0.62f, 1f, 0.95f);
    private readonly Color _lockedColor = new(1f, 0.47f, 0.42f, 0.95f);
    private readonly Color _groupColor = new(0.45f, 0.95f, 0.5f, 0.95f);
    private readonly Color _editableLineColor = new(1f, 0.68f, 0.18f, 0.92f);
    private readonly Color _editablePointColor = new(1f, 0.8f, 0.3f, 0.96f);
    private readonly Color _editablePointSelectedColor = new(0.37f, 0.72f, 1f, 1f);
    private readonly Color _bezierInHandleColor = new(0.54f, 0.84f, 1f, 0.98f);
    private readonly Color _bezierOutHandleColor = new(1f, 0.48f, 0.66f, 0.98f);
    private readonly Color _guideColor = new(0.25f, 0.88f, 1f, 0.88f);
    private readonly Color _snapLineColor = new(1f, 0.76f, 0.16f, 0.96f);
    private readonly Color _localXAxisColor = new(1f, 0.35f, 0.3f, 0.96f);
    private readonly Color _localYAxisColor = new(0.32f, 0.95f, 0.48f, 0.96f);
    private readonly Color _rulerMeasureColor = new(1f, 0.72f, 0.18f, 0.98f);
    private readonly List<CanvasLayer> _canvasLayerCache = new();
    /// <summary>
    /// Maps a batch id to its DroppedResourceBatch. Ids come from the counter below, which starts
    /// at 1.
    /// </summary>
    private readonly Dictionary<long, DroppedResourceBatch> _droppedResourceBatches = new();
    private long _nextDroppedResourceBatchId = 1;
    /// <summary>
    /// -1 in these index fields means that no point, list candidate or guide is active.
    /// </summary>
    private int _pointEditIndex = -1;
    private int _pointEditBeforeSelectedIndex = -1;
    private int _selectedPointIndex = -1;
    private readonly List<CanvasItem> _listSelectCandidates = new();
    private int _guideDragIndex = -1;
    /// <summary>
    /// The default move snap of 8 by 8 matches the GridStep default. A 15-degree rotation step
    /// gives 24 stops per full turn.
    /// </summary>
    private Vector2 _moveSnapStep = new(8f, 8f);
    private float _rotationSnapStepDegrees = 15f;
    private float _scaleSnapStep = 0.1f;
    private float _smartSnapThreshold = 8f;
    /// <summary>
    /// Vector2.Right (1,0) and Vector2.Down (0,1) form Godot's y-down identity frame for the gizmo.
    /// </summary>
    private Vector2 _gizmoAxisXWorld = Vector2.Right;
    private Vector2 _gizmoAxisYWorld = Vector2.Down;

    /// <summary>
    /// Immutable snapshot of a node's position, scale, rotation and world origin.
    /// </summary>
    private readonly struct DragTransformState
    {
        public readonly Vector2 Position;
        public readonly Vector2 Scale;
        public readonly float Rotation;
        public readonly Vector2 WorldOrigin;

        public DragTransformState(Vector2 position, Vector2 scale, float rotation, Vector2 worldOrigin)
        {
            Position = position;
            Scale = scale;
            Rotation = rotation;
            WorldOrigin = worldOrigin;
        }
    }

    private readonly struct PivotTransformState
    {
        public readonly Vector2 Value;
        public readonly bool HadMetadata;

        /// <summary>
        /// HadMetadata defaults to false, so a call that passes only a value records no metadata.
        /// </summary>
        public PivotTransformState(Vector2 value, bool hadMetadata = false)
        {
            Value = value;
            HadMetadata = hadMetadata;
        }
    }

    /// <summary>
    /// A class rather than a struct, so changes to Applied or HistoryId through a dictionary entry
    /// stay visible. The list fields are readonly references, but their contents can still change.
    /// </summary>
    private sealed class DroppedResourceBatch
    {
        public int HistoryId;
        public Node Parent;
        public bool Applied;
        public readonly List<Node> Nodes = new();
        public readonly List<Vector2> WorldPositions = new();
    }
}
