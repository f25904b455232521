using Godot;

/// <summary>
/// 屋顶（夜）关卡。
/// </summary>
public partial class TowerDefenseMapRoofNight : TowerDefenseMap
{
}
