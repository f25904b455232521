using Godot;

/// <summary>
/// 屋顶关卡。
/// </summary>
public partial class TowerDefenseMapRoof : TowerDefenseMap
{
}
