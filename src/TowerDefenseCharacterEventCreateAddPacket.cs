using Godot;
using Godot.Collections;

/// <summary>
/// 新建一张卡牌。
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterEventCreateAddPacket : TowerDefenseCharacterEventBase
{
    /// <summary>卡牌名称。</summary>
    [Export] public string packetName = "";
}
