using Godot;
using Godot.Collections;
using Godot.Bridge;

public partial class TowerDefenseMapFrontlawnNightThreePart : TowerDefenseMapRevealShaderTime
{
}
