using Godot;

/// <summary>A plant that is bowled down its row instead of standing in a cell.</summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlantBowlingBase : TowerDefensePlant
{
}
