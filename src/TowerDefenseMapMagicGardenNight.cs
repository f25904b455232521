using Godot;

/// <summary>
/// 魔法花园（夜）关卡。
/// </summary>
public partial class TowerDefenseMapMagicGardenNight : TowerDefenseMap
{
}
