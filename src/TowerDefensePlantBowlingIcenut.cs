using Godot;

[Tool]
public partial class TowerDefensePlantBowlingIcenut : TowerDefensePlantBowlingBase
{
}
