/*
 * Lists the installed mod packages together with the player's saved load order and disabled set,
 * and with the runtime state of what actually loaded. The order and the disabled ids live in
 * mods.json in the mods folder. Every change reads that file, edits it and writes it back whole.
 * List combines this state with ModLoader's loaded mods and the runtime session's faults to choose
 * each entry's displayed state. Deletion is passed to ValriLioInstallTransaction.MarkForDelete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// The installed packages (user://mods/*.pmod) with the player's choices: which are enabled and
/// in which order they load. Changes take effect at the next start.
/// </summary>
public static class ValriLioManager
{
    /// <summary>
    /// One package as shown in the manager; List fills the internally settable properties again on
    /// each call.
    /// </summary>
    public sealed class ModEntry
    {
        public string Id { get; init; } = "";
        public string Version { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public ValriLioManifest? Manifest { get; init; }
        public bool HasManifest { get; init; }
        public string PackagePath { get; init; } = "";
        public string PackageSha256 { get; init; } = "";
        public bool PendingDelete { get; init; }
        public bool Enabled { get; internal set; } = true;
        public bool Loaded { get; internal set; }
        /// <summary>"已加载", "未加载", "已停用", "已加载旧版本", "加载失败" or "回滚受阻".</summary>
        public string EffectiveState { get; internal set; } = "";
        public string Diagnostic { get; internal set; } = "";
        public string LastApplyFailure { get; internal set; } = "";
    }

    /// <summary>
    /// The shape of mods.json: the load order as ids, and the ids the player turned off.
    /// </summary>
    private sealed record State(List<string> Order, List<string> Disabled);

    internal static string ModsDirectory => Godot.ProjectSettings.GlobalizePath("user://mods");

    private static string StatePath => Path.Combine(ModsDirectory, "mods.json");

    private static State ReadState()
    {
        try
        {
            // A missing file or a JSON null gives empty lists, so every mod counts as enabled and
            // keeps the order in which ReadInstalled returns it.
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new([], []) : new([], []);
        }
        catch (JsonException)
        {
            // A malformed file is ignored instead of failing the list, and the next write replaces
            // it.
            return new([], []);
        }
    }

    private static void WriteState(State state)
    {
        Directory.CreateDirectory(ModsDirectory);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
    }

    /// <summary>Entries in load order; ids that the order does not name yet come last, by path.</summary>
    public static IReadOnlyList<ModEntry> List()
    {
        var state = ReadState();
        var loaded = ModLoader.GetLoadedMods();
        var entries = ValriLioUpdateCheckRequest.ReadInstalled(ModsDirectory)
            .OrderBy(entry => state.Order.FindIndex(id => string.Equals(id, entry.Id, StringComparison.OrdinalIgnoreCase)) is var index and >= 0 ? index : int.MaxValue)
            .ToList();
        foreach (var entry in entries)
        {
            entry.Enabled = !state.Disabled.Contains(entry.Id, StringComparer.OrdinalIgnoreCase);
            var running = loaded.FirstOrDefault(mod => string.Equals(mod.LoadedId, entry.Id, StringComparison.OrdinalIgnoreCase));
            entry.Loaded = running?.Applied == true;
            // A fault recorded by the current runtime session takes precedence over the loader's
            // own failure text.
            string fault = ValriLioRuntimeSession.Current?.Faults.GetValueOrDefault(entry.Id) ?? running?.Failure ?? "";
            entry.LastApplyFailure = fault;
            // Precedence of states: failure first, then loaded from a package whose hash differs
            // from the installed one, then loaded, then enabled but not loaded, then disabled.
            entry.EffectiveState = fault.Length > 0 ? "加载失败"
                : entry.Loaded && !string.Equals(running!.PackageSha256, entry.PackageSha256, StringComparison.OrdinalIgnoreCase) ? "已加载旧版本"
                : entry.Loaded ? "已加载" : entry.Enabled ? "未加载" : "已停用";
        }
        return entries;
    }

    public static void SetEnabled(string id, bool enabled)
    {
        var state = ReadState();
        // Removing the id first keeps the disabled list free of duplicates, whatever casing
        // earlier calls used.
        state.Disabled.RemoveAll(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase));
        if (!enabled) state.Disabled.Add(id);
        WriteState(state);
    }

    public static void Delete(ModEntry entry) => ValriLioInstallTransaction.MarkForDelete(ModsDirectory, entry);

    /// <summary>
    /// The given ids replace the whole order, and ids left out sort last in List.
    /// </summary>
    public static void Reorder(IEnumerable<string> ids) => WriteState(ReadState() with { Order = ids.ToList() });
}
