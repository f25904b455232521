/*
 * Level event that, when run, asks the wave feature to schedule a trio ambush with the flag false;
 * multiplayer clients skip the call.
 */
namespace PlantsVsZombies;

using global::Godot;

/// <summary>
/// 触发3只蹦极僵尸的伏击生成。
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelEventBungiTrioSpawn : TowerDefenseLevelEventBase
{
    public override string _GetName()
    {
        return "LEVLE_EVENT_BUNGI_TRIO_SPAWN";
    }

    public override global::Godot.Collections.Dictionary Export()
    {
        // The exported dictionary holds only the event name and no other parameters.
        return new()
        {
            ["EventName"] = "BungiTrioSpawn"
        };
    }

    public override void Execute()
    {
        // 客户端不模拟僵尸生成，交由主机执行。
        if (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost)
        {
            return;
        }

        // With no wave feature instance the call is skipped and the event does nothing; the coral
        // trio event differs only by passing true here.
        TowerDefenseBattleFeatureWave.Instance?.ScheduleTrioAmbush(false);
    }
}
