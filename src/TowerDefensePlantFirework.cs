using Godot;

[Tool]
[GlobalClass, ScriptPath("res://Asset/Anime/Character/Plant/Special/Firework/Scene/TowerDefensePlantFirework.cs")]
public partial class TowerDefensePlantFirework : TowerDefensePlant
{}
