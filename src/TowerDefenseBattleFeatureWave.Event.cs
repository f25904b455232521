using System.Collections.Generic;
using Godot;

// The level events of the Wave feature's "Event" list ({ "Wave", "EventName", "Value" }): each runs
// when the wave it names has been sent, wave 0 when the battle begins.
public partial class TowerDefenseBattleFeatureWave
{
    private bool _beginLevelEventsRun;

    private void RunBeginLevelEvents()
    {
        if (_beginLevelEventsRun) return;
        _beginLevelEventsRun = true;
        RunLevelEvents(0);
    }

    private void RunLevelEvents(int wave)
    {
        var manager = TowerDefenseManager.Instance;
        var events = new List<TowerDefenseLevelEventBase>();
        foreach (Variant entry in data.GetValueOrDefault("Event", new Godot.Collections.Array()).AsGodotArray())
        {
            var item = entry.AsGodotDictionary();
            if (item.GetValueOrDefault("Wave", 0).AsInt32() != wave) continue;
            var levelEvent = manager.GetLevelEvent(item.GetValueOrDefault("EventName", "").AsString());
            levelEvent?.Init(item.GetValueOrDefault("Value", new Godot.Collections.Dictionary()).AsGodotDictionary());
            events.Add(levelEvent);
        }
        manager.ExecuteLevelEvent(events);
    }

    public override Godot.Collections.Dictionary SyncSerialize() => new() { ["CurrentWave"] = currentWave };

    /// <summary>
    /// A client catches up with the host's waves and runs their level events (the events that
    /// spawn leave that to the host).
    /// </summary>
    public override void SyncDeserialize(Godot.Collections.Dictionary state)
    {
        RunBeginLevelEvents();
        int wave = state.GetValueOrDefault("CurrentWave", currentWave).AsInt32();
        while (currentWave < wave) RunLevelEvents(++currentWave);
    }
}
