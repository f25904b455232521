using Godot;

/// <summary>
/// 天堂关卡。
/// </summary>
public partial class TowerDefenseMapHeaven : TowerDefenseMapRevealOnEnter
{
}
