using Godot;

public partial class TowerDefenseMapFrontlawnAfternoon : TowerDefenseMapRevealOnEnter
{
}
