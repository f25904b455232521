using Godot;

public partial class TowerDefenseMapCreekLawnNight : TowerDefenseMapShaderTime
{
}
