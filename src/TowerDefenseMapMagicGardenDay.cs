using Godot;

/// <summary>
/// 魔法花园（昼）关卡。
/// </summary>
public partial class TowerDefenseMapMagicGardenDay : TowerDefenseMap
{
}
