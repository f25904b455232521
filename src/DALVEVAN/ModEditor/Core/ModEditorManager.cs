using Godot;

namespace DALVEVAN.ModEditor.Core;

/// <summary>Opens the mod editor over the running game.</summary>
public partial class ModEditorManager : Node
{
    private const string EditorScenePath = "res://addons/ModEditor/ModEditor.tscn";

    public static ModEditorManager Instance { get; private set; }

    private Node _editor;

    public override void _EnterTree() => Instance = this;

    /// <summary>
    /// Only one editor is open at a time; a second call keeps the open one. Each new editor works
    /// on a new mod project under user://mod_projects, with an empty 2D main scene.
    /// </summary>
    public void OpenEditor()
    {
        if (IsInstanceValid(_editor))
            return;
        string root = XWModProject.Create(ProjectSettings.GlobalizePath(XWModProject.ProjectsPath), System.Environment.UserName);
        var mainScene = new PackedScene();
        var sceneRoot = new Node2D { Name = "Main" };
        mainScene.Pack(sceneRoot);
        sceneRoot.Free();
        ResourceSaver.Save(mainScene, System.IO.Path.Combine(root, XWModProject.MainScenePath));
        _editor = GD.Load<PackedScene>(EditorScenePath).Instantiate();
        GetTree().Root.AddChild(_editor);
        XWEditorInterface.Instance?.OpenProject(root);
    }
}
