using Godot;

/// <summary>
/// The level editor's information panel; holds the level config being edited.
/// </summary>
public partial class LevelEditorInformationEditor : Control
{
    public static LevelEditorInformationEditor Instance { get; private set; }

    public TowerDefenseLevelConfig levelConfig;

    public override void _Ready()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
    }
}
