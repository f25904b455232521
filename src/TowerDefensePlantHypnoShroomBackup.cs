using Godot;

[Tool]
public partial class TowerDefensePlantHypnoShroomBackup : TowerDefensePlantHypnoShroom
{
}
