using Godot;

public partial class TowerDefenseMapCreekLawnDay : TowerDefenseMapShaderTime
{
}
