using Godot;

/// <summary>
/// 前院（夜）关卡。
/// </summary>
public partial class TowerDefenseMapOutsideFrontlawnNight : TowerDefenseMapRevealOnEnter
{
}
