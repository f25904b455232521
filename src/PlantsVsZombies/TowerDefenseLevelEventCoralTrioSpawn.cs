/*
 * Level event that, when run, asks the wave feature to schedule a trio ambush with the flag true;
 * multiplayer clients skip the call.
 */
namespace PlantsVsZombies;

using global::Godot;

/// <summary>
/// 触发3只珊瑚僵尸的伏击生成。
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelEventCoralTrioSpawn : TowerDefenseLevelEventBase
{
    public override string _GetName()
    {
        return "LEVLE_EVENT_CORAL_TRIO_SPAWN";
    }

    public override global::Godot.Collections.Dictionary Export()
    {
        // Only the event name is exported, so the event carries no settings of its own.
        return new()
        {
            ["EventName"] = "CoralTrioSpawn"
        };
    }

    public override void Execute()
    {
        // 客户端不模拟僵尸生成，交由主机执行。
        if (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost)
        {
            return;
        }

        // The null-conditional call makes the event a no-op when no wave feature instance exists;
        // the bungi trio event passes false instead.
        TowerDefenseBattleFeatureWave.Instance?.ScheduleTrioAmbush(true);
    }
}
