using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefenseCraterDayGround : TowerDefenseCrater
{
} // class TowerDefenseCraterDayGround
