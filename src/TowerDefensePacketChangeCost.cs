using Godot;

/// <summary>
/// A level-wide change of one packet's cost, kept in the battle control's changeCostList.
/// </summary>
[GlobalClass]
public partial class TowerDefensePacketChangeCost : Resource
{
    [Export] public string saveKey = "";
    [Export] public int cost;
}
