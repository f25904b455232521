using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Godot;

/// <summary>
/// Timing counters for the battle's hot paths. Off unless the TOWERDEFENSE_PERF environment
/// variable is set; a start of 0 marks a disabled measurement, so End costs nothing then.
/// </summary>
public static class TowerDefensePerfProfiler
{
    public readonly struct SpikeProbe
    {
        public readonly long StartTicks;
        public SpikeProbe(long startTicks) => StartTicks = startTicks;
    }

    private sealed class Entry
    {
        public long Calls, Ticks, MaxTicks, Items;
    }

    private const double DumpIntervalSeconds = 5;
    public static readonly bool Enabled = !string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("TOWERDEFENSE_PERF"));
    private static readonly Dictionary<string, Entry> Entries = new();
    private static readonly object Gate = new();
    private static long _lastDump = Stopwatch.GetTimestamp();

    public static long Begin() => Enabled ? Stopwatch.GetTimestamp() : 0;

    public static long BeginHotPath() => Begin();

    public static SpikeProbe BeginSpikeProbe() => new(Begin());

    public static void End(string name, long start, int items = 0)
    {
        if (start == 0) return;
        Record(name, Stopwatch.GetTimestamp() - start, items);
    }

    /// <summary>
    /// Counts items without timing, e.g. how many candidates a query returned.
    /// </summary>
    public static void SampleHotPath(string name, int items)
    {
        if (Enabled) Record(name, 0, items);
    }

    /// <summary>
    /// Warns about a single call that took longer than thresholdMs.
    /// </summary>
    public static void EndSpikeProbe(string name, in SpikeProbe probe, int items, double thresholdMs = 2.0)
    {
        if (probe.StartTicks == 0) return;
        double ms = (Stopwatch.GetTimestamp() - probe.StartTicks) * 1000.0 / Stopwatch.Frequency;
        if (ms > thresholdMs)
            GD.PushWarning($"[Perf] spike {name}: {ms:F2} ms ({items} items)");
    }

    public static void DumpIfNeeded()
    {
        if (!Enabled) return;
        long now = Stopwatch.GetTimestamp();
        if ((now - _lastDump) < DumpIntervalSeconds * Stopwatch.Frequency) return;
        var text = new StringBuilder("[Perf]");
        lock (Gate)
        {
            foreach (var (name, e) in Entries)
                text.Append($"\n  {name}: calls={e.Calls} total={Ms(e.Ticks):F2}ms avg={Ms(e.Ticks) / Math.Max(1, e.Calls):F3}ms max={Ms(e.MaxTicks):F3}ms items={e.Items}");
            Entries.Clear();
        }
        _lastDump = now;
        GD.Print(text.ToString());
    }

    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    private static void Record(string name, long ticks, int items)
    {
        // Parallel bullet jobs report from worker threads.
        lock (Gate)
        {
            if (!Entries.TryGetValue(name, out var e)) Entries[name] = e = new Entry();
            e.Calls++;
            e.Ticks += ticks;
            e.Items += items;
            if (ticks > e.MaxTicks) e.MaxTicks = ticks;
        }
    }
}
