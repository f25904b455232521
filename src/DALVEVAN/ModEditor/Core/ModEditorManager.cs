using Godot;

namespace DALVEVAN.ModEditor.Core;

/// <summary>Opens the mod editor over the running game.</summary>
public partial class ModEditorManager : Node
{
    private const string EditorScenePath = "res://addons/ModEditor/ModEditor.tscn";

    public static ModEditorManager Instance { get; private set; }

    private Node _editor;

    public override void _EnterTree() => Instance = this;

    /// <summary>Only one editor is open at a time; a second call keeps the open one.</summary>
    public void OpenEditor()
    {
        if (IsInstanceValid(_editor))
            return;
        _editor = GD.Load<PackedScene>(EditorScenePath).Instantiate();
        GetTree().Root.AddChild(_editor);
    }
}
