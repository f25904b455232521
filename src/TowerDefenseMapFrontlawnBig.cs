using Godot;

public partial class TowerDefenseMapFrontlawnBig : TowerDefenseMapRevealOnEnter
{
}
