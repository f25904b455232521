/*
 * Counts finishes per mod level. The JSON file is loaded once into a cached dictionary, and the
 * whole file is rewritten on every recorded finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>How often each mod level was finished, per mod, catalog, level and difficulty, kept in one JSON file.</summary>
public static class ValriLioPlayerProgressService
{
    private static Dictionary<string, int>? _counts;

    private static string StorePath => Godot.ProjectSettings.GlobalizePath("user://mod_progress.json");

    /// <summary>
    /// Only the mod id is lower-cased, so catalog, level key and difficulty must match exactly. NUL
    /// separators keep the parts from running together.
    /// </summary>
    private static string Key(ValriLioLevelIdentity identity)
        => string.Join('\0', identity.OwnerModId.ToLowerInvariant(), identity.CatalogKey, identity.LevelSaveKey, identity.Difficulty);

    private static Dictionary<string, int> Counts()
    {
        if (_counts is not null) return _counts;
        _counts = new(StringComparer.Ordinal);
        if (File.Exists(StorePath))
            _counts = JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(StorePath)) ?? _counts;
        return _counts;
    }

    public static int FinishCount(ValriLioLevelIdentity identity) => Counts().GetValueOrDefault(Key(identity));

    public static void RecordFinish(ValriLioLevelIdentity identity)
    {
        var counts = Counts();
        // An unseen level starts from 0, so its first finish records 1.
        counts[Key(identity)] = counts.GetValueOrDefault(Key(identity)) + 1;
        File.WriteAllText(StorePath, JsonSerializer.Serialize(counts));
    }
}
