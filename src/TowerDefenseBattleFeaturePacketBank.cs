using Godot;

/// <summary>
/// The packet bank panel of the battle.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeaturePacketBank : TowerDefenseBattleFeature
{
    public TowerDefenseInGamePacketBank packetBank;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        packetBank = control.GetNodeOrNull<TowerDefenseInGamePacketBank>("%PacketBank");
    }
}
