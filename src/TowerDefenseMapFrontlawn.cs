using Godot;

public partial class TowerDefenseMapFrontlawn : TowerDefenseMapRevealOnEnter
{
}
