using Godot;

/// <summary>
/// 圯园关卡。
/// </summary>
public partial class TowerDefenseMapLaboratoryRuins : TowerDefenseMapRevealOnEnter
{
}
