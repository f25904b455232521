using Godot;
/// <summary>
/// 道具配置
/// </summary>
[GlobalClass]
[Tool]
public partial class TowerDefenseItemConfig : TowerDefenseCharacterConfig
{
    /// <summary>
    /// 是否是梯子
    /// </summary>
    [Export]
    public bool isLadder = false;
    /// <summary>
    /// 是否是盾牌
    /// </summary>
    [Export]
    public bool isShield = false;
}
