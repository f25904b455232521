using Godot;

/// <summary>
/// 后院（昼）关卡。
/// </summary>
public partial class TowerDefenseMapOutsideBackyard : TowerDefenseMapRevealShaderTime
{
}
