using System.Collections.Generic;
using System.Linq;
using Godot;
using DALVEVAN.ModEditor.Inspector;
using DALVEVAN.ModEditor.SceneEditor;
using DALVEVAN.ModEditor.ScriptEditor;

namespace DALVEVAN.ModEditor.Core;

/// <summary>
/// The mod editor's shared services: selection, undo history, the scene tree dock and toasts.
/// It lives in the editor scene and is reachable while that scene is open.
/// </summary>
public partial class XWEditorInterface : Control, XW2DViewport.IEditorHost
{
    public static XWEditorInterface Instance { get; private set; }

    /// <summary>The dock that mirrors the selection in the scene tree.</summary>
    public interface ISceneTreeDock
    {
        void SelectNode(Node node, bool emitSignal);
    }

    public sealed class EditorSelection
    {
        private readonly List<Node> _nodes = new();

        public bool IsSelected(Node node) => _nodes.Contains(node);
        public void Clear() => _nodes.Clear();
        public void SelectNode(Node node)
        {
            if (!_nodes.Contains(node))
                _nodes.Add(node);
        }
        public void DeselectNode(Node node) => _nodes.Remove(node);

        /// <summary>Selected nodes that still exist and carry a 2D transform.</summary>
        public List<Node> GetTransformableSelectedNodes() =>
            _nodes.Where(node => IsInstanceValid(node) && node is Control or Node2D).ToList();
    }

    private readonly EditorSelection _selection = new();
    private readonly XWUndoRedoManager _undoRedo = new();

    private XWScriptEditor _scriptEditor;
    private XW2DViewport _viewport;
    private XWInspector _inspector;
    private XWSceneTreeDock _sceneTreeDock;

    public ISceneTreeDock SceneTreeDock { get; set; }

    public override void _EnterTree() => Instance = this;

    public override void _Ready()
    {
        _scriptEditor = GetNode<XWScriptEditor>("%ScriptEditor");
        _viewport = GetNode<XW2DViewport>("%Viewport2D");
        _inspector = GetNode<XWInspector>("%Inspector");
        _sceneTreeDock = GetNode<XWSceneTreeDock>("%SceneTreeDock");
        SceneTreeDock = _sceneTreeDock;
        _viewport.Editor = this;
        _viewport.SelectionChanged += EditSelection;
        _viewport.SceneChanged += _sceneTreeDock.ShowScene;
        _sceneTreeDock.NodeSelected += node =>
        {
            _selection.Clear();
            _selection.SelectNode(node);
            _viewport.QueueRedraw();
            EditSelection();
        };
    }

    public void RefreshDirectTransformSurface() => _inspector.Refresh();

    public void OpenScene(string path) => _viewport.OpenScene(path);

    /// <summary>The inspector edits the first selected node.</summary>
    public void EditSelection() => _inspector.Edit(_selection.GetTransformableSelectedNodes().FirstOrDefault());

    /// <summary>Ctrl+Z and Ctrl+Shift+Z undo and redo the current history; a focused text field keeps its own.</summary>
    public override void _UnhandledKeyInput(InputEvent @event)
    {
        if (@event is not InputEventKey { Pressed: true, CtrlPressed: true, Keycode: Key.Z } key)
            return;
        if (key.ShiftPressed)
            _undoRedo.Redo();
        else
            _undoRedo.Undo();
        _inspector.Refresh();
        _viewport.QueueRedraw();
        GetViewport().SetInputAsHandled();
    }

    /// <summary>The editor works in the mod project folder root: its files are listed, scripts and scenes open from there.</summary>
    public void OpenProject(string root) => _scriptEditor.OpenProject(root);

    public override void _ExitTree()
    {
        if (Instance == this)
            Instance = null;
    }

    public EditorSelection GetEditorSelection() => _selection;
    public XWUndoRedoManager GetUndoRedoManager() => _undoRedo;
    public ISceneTreeDock GetSceneTreeDock() => SceneTreeDock;

    /// <summary>Level 0 informs, 1 warns, 2 reports an error; the toast fades out after a few seconds.</summary>
    public void ShowToast(string message, int level = 0)
    {
        var toast = new Label
        {
            Text = message,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            Modulate = level switch { 2 => new Color(1f, 0.45f, 0.4f), 1 => new Color(1f, 0.85f, 0.4f), _ => Colors.White }
        };
        AddChild(toast);
        toast.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterBottom);
        toast.Position -= new Vector2(0f, 48f);
        var tween = toast.CreateTween();
        tween.TweenInterval(2.5);
        tween.TweenProperty(toast, "modulate:a", 0f, 0.5);
        tween.TweenCallback(Callable.From(toast.QueueFree));
    }
}
