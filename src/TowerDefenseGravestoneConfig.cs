using Godot;
/// <summary>
/// 墓碑配置
/// </summary>
[GlobalClass]
[Tool]
public partial class TowerDefenseGravestoneConfig : TowerDefenseCharacterConfig
{
    /// <summary>
    /// 是否是宝箱
    /// </summary>
    [Export]
    public bool isChests = false;
    /// <summary>
    /// 阻止植物种植
    /// </summary>
    [Export]
    public bool blocksPlanting = false;
}
