using Godot;

/// <summary>
/// The ice a Zamboni lays on its line: a ground path from its front to the map's right edge.
/// </summary>
[Tool]
public partial class TowerDefenseIceCap : TowerDefenseGroundPath
{
    public override string PathType => "Ice";
}
