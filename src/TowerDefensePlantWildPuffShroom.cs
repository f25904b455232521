using Godot;

[Tool]
[ScriptPath("res://Asset/Anime/Character/Plant/Other/WildPuffShroom/Scene/TowerDefensePlantWildPuffShroom.cs")]
public partial class TowerDefensePlantWildPuffShroom : TowerDefensePlant
{}
