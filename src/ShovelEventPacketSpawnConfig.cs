/*
 * Shovel event that plants packets from a named config, one per everyNum of the character's cost;
 * the magnet-wave packet is planted once and given the count instead.
 */
using Godot;

// 铲子生成包配置
[GlobalClass]
public partial class ShovelEventPacketSpawnConfig : ShovelEventConfig {
    [Export]
    public string packetName = "";
    [Export]
    public int everyNum = 50;
    public override void Execute(TowerDefenseCharacter character) {
        TowerDefensePacketConfig newPacketConfig = TowerDefenseManager.GetPacketConfig(packetName);
        if (!IsInstanceValid(newPacketConfig)) {
            return;
        }
        // 磁铁波次特殊处理
        if (packetName != "ItemMagnetWave") {
            // For example, cost 125 with everyNum 50 plants two packets.
            for (int i = 0; i < (int)Mathf.Floor(character.cost / everyNum); i++) {
                // 植物生成需要如下方式
                newPacketConfig.CallDeferred(nameof(newPacketConfig.Plant), character.gridPos);
            }
        } else {
            // Below everyNum nothing is planted; otherwise drawNum gets the same count.
            if (character.cost >= everyNum) {
                var newPacket = (TowerDefenseItemMagnetWave)newPacketConfig.Plant(character.gridPos);
                newPacket.drawNum = (int)Mathf.Floor(character.cost / everyNum);
            }
        }
    }
}
