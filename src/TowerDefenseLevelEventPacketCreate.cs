/*
 * Event that hands all its work to its data object. Init, Export and GetProperty pass straight
 * through, and Execute spawns with a null argument.
 */
using Godot;

/// <summary>
/// 关卡事件：创建卡槽卡片
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelEventPacketCreate : TowerDefenseLevelEventBase
{
    /// <summary>
    /// Created inline, so data is non-null before Init runs unless it is assigned null elsewhere.
    /// </summary>
    [Export] public TowerDefensePacketCreateEventData data = new();

    public override string _GetName() => "LEVLE_EVENT_PACKET_CREATE";

    public override void Init(Godot.Collections.Dictionary valueDictionary)
    {
        data.Init(valueDictionary);
    }

    public override Godot.Collections.Dictionary Export()
    {
        return data.Export();
    }

    public override Godot.Collections.Dictionary GetProperty()
    {
        return data.GetProperty();
    }

    public override void Execute()
    {
        data.Spawn(null);
    }
}
