using Godot;

public partial class TowerDefenseMapFrontlawnCold : TowerDefenseMapRevealOnEnter
{
}
