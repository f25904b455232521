using Godot;

/// <summary>
/// 废园关卡。
/// </summary>
public partial class TowerDefenseMapLaboratoryAlertRuins : TowerDefenseMapRevealOnEnter
{
}
