using Godot;

/// <summary>
/// 前院（昼）关卡。
/// </summary>
public partial class TowerDefenseMapOutsideFrontlawn : TowerDefenseMapRevealOnEnter
{
}
