using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefenseCraterLava : TowerDefenseCrater
{
} // class TowerDefenseCraterLava
