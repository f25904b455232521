using Godot;

/// <summary>A shield item standing on a cell in front of the plants there.</summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseItemSheild : TowerDefenseItem
{
}
