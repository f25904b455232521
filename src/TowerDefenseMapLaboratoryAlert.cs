using Godot;

/// <summary>
/// 毁园关卡。
/// </summary>
public partial class TowerDefenseMapLaboratoryAlert : TowerDefenseMapRevealOnEnter
{
}
