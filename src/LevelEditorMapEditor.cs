using Godot;

/// <summary>
/// The map editor of the level editor stage: the level being edited, its map, and the node the
/// placed characters go under.
/// </summary>
public partial class LevelEditorMapEditor : Node2D
{
    public static LevelEditorMapEditor instance { get; private set; }

    public TowerDefenseLevelConfig levelConfig;
    public TowerDefenseBattleFeatureMap mapFeature;
    [Export] public Node2D characterNode;

    public override void _Ready()
    {
        instance = this;
    }

    public override void _ExitTree()
    {
        if (instance == this) instance = null;
    }
}
