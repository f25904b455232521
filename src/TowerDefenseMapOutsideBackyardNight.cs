using Godot;

/// <summary>
/// 后院（夜）关卡。
/// </summary>
public partial class TowerDefenseMapOutsideBackyardNight : TowerDefenseMapRevealShaderTime
{
}
