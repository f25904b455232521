using Godot;

public partial class TowerDefenseMapFrontlawnColdBig : TowerDefenseMapRevealOnEnter
{
}
