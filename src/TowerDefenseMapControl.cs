using Godot;

/// <summary>
/// Holds the battle map's nodes; its transform scales and places the grid on screen.
/// </summary>
public partial class TowerDefenseMapControl : Node2D
{
    [Export] public CanvasModulate canvasModulate;

    public TowerDefenseBattleFeatureMap mapFeature;
}
