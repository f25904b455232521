using Godot;

public partial class TowerDefenseMapFrontlawnEmptyBig : TowerDefenseMapRevealOnEnter
{
}
