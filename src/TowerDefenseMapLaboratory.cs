using Godot;

/// <summary>
/// 禁园关卡。
/// </summary>
public partial class TowerDefenseMapLaboratory : TowerDefenseMapRevealOnEnter
{
}
