/*
 * Runs a sleep buff as a list of separate sleep entries, each a dictionary holding a sequence
 * number, a duration and the elapsed time. Enter and Refresh add entries through AppendSleep, and
 * a negative duration switches the sleep component's permanent state instead. Step advances every
 * entry, drops expired ones and halves the character's time scale while it sleeps. After each
 * change, MirrorLongestEntry copies the entry with the most time left into the exported time and
 * currentTime fields.
 */
using Godot;
using Godot.Collections;
using static Godot.GD;

[GlobalClass]
public partial class TowerDefenseCharacterBuffSleep : TowerDefenseCharacterBuffConfig
{
    [Export]
    public double time = 15;
    [Export]
    public double currentTime;
    [Export]
    public Array sleepEntries = new Array();

    /// <summary>
    /// Sequence of the most recently appended entry, or -1 when the list is empty.
    /// </summary>
    public long LatestSequence => sleepEntries.Count > 0 ? sleepEntries[sleepEntries.Count - 1].AsGodotDictionary().GetValueOrDefault("sequence", -1L).AsInt64() : -1;

    public override void _Init()
    {
        key = "Sleep";
    }

    public override void Enter()
    {
        if (character.IsSleepImmune)
        {
            character.buff.DeleteBuff("Sleep");
            return;
        }
        AppendSleep(time);
    }

    public override void EnterRestored(bool readOnlyReplica)
    {
    }

    private void AppendSleep(double duration, bool refreshDuration = false)
    {
        if (character.IsSleepImmune)
            return;
        if (duration < 0)
            character.sleepComponent?.ApplyPermanentState(true);
        else
        {
            if (refreshDuration)
            {
                // A refresh merges all entries into one that keeps the longer of the remaining
                // time and the new duration: with 4 of 15 seconds left and a new duration of 15
                // the entry lasts 15, and with 20 left it lasts 20.
                duration = Mathf.Max(time - currentTime, duration);
                sleepEntries.Clear();
            }
            sleepEntries.Add(new Dictionary
            {
                { "sequence", character.sleepComponent?.AllocateSleepEffectSequence() ?? 0L },
                { "time", duration },
                { "currentTime", 0.0 }
            });
        }
        MirrorLongestEntry();
        character.sleepComponent?.ReevaluateEnvironmentState();
    }

    public override bool Step(double delta)
    {
        // Walks backward so RemoveAt does not shift entries that are still unvisited.
        for (var i = sleepEntries.Count - 1; i >= 0; i--)
        {
            var entry = sleepEntries[i].AsGodotDictionary();
            var entryCurrentTime = entry.GetValueOrDefault("currentTime", 0.0).AsDouble() + delta;
            entry["currentTime"] = entryCurrentTime;
            if (entryCurrentTime >= entry.GetValueOrDefault("time", 0.0).AsDouble())
                sleepEntries.RemoveAt(i);
        }
        MirrorLongestEntry();
        if (character.IsSleep())
            character.timeScale *= 0.5;
        return sleepEntries.Count == 0;
    }

    public override void StepReadOnlyClient(double delta)
    {
        if (character.IsSleep())
            character.timeScale *= 0.5;
    }

    public override void Exit()
    {
        character.sleepComponent?.ReevaluateEnvironmentState();
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        AppendSleep(((TowerDefenseCharacterBuffSleep)config).time, true);
    }

    private void MirrorLongestEntry()
    {
        // Starts from zero so an empty list leaves both fields at 0.
        time = currentTime = 0;
        foreach (var entryVariant in sleepEntries)
        {
            var entry = entryVariant.AsGodotDictionary();
            var entryTime = entry.GetValueOrDefault("time", 0.0).AsDouble();
            var entryCurrentTime = entry.GetValueOrDefault("currentTime", 0.0).AsDouble();
            if (entryTime - entryCurrentTime > time - currentTime)
            {
                time = entryTime;
                currentTime = entryCurrentTime;
            }
        }
    }
}
