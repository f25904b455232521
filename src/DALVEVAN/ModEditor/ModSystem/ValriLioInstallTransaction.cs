/*
 * Keeps a JSON list of mod packages awaiting deletion in the mods folder. MarkForDelete adds a
 * package once per mod id, and ApplyPendingDeletes later tries each delete and rewrites the list
 * with the ones that failed. A list that cannot be parsed counts as empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// File operations on the mods folder: deleting waits for the next start, when no mod assembly
/// holds the package open.
/// </summary>
internal static class ValriLioInstallTransaction
{
    internal sealed record PendingDelete(string ModId, string PackagePath);

    private static string PendingPath(string directory) => Path.Combine(directory, "pending_deletes.json");

    internal static List<PendingDelete> LoadPendingDeletes(string directory)
    {
        string path = PendingPath(directory);
        try
        {
            // A missing file, or a file holding JSON null, also yields an empty list.
            return File.Exists(path) ? JsonSerializer.Deserialize<List<PendingDelete>>(File.ReadAllText(path)) ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void SavePendingDeletes(string directory, List<PendingDelete> pending)
        => File.WriteAllText(PendingPath(directory), JsonSerializer.Serialize(pending));

    internal static void MarkForDelete(string directory, ValriLioManager.ModEntry entry)
    {
        var pending = LoadPendingDeletes(directory);
        // Ids compare ignoring case, so marking a mod twice keeps its first package path.
        if (pending.Any(item => string.Equals(item.ModId, entry.Id, StringComparison.OrdinalIgnoreCase))) return;
        pending.Add(new(entry.Id, entry.PackagePath));
        SavePendingDeletes(directory, pending);
    }

    /// <summary>Runs before any mod is loaded; a package that cannot be removed stays pending.</summary>
    internal static void ApplyPendingDeletes(string directory)
    {
        var left = new List<PendingDelete>();
        foreach (var item in LoadPendingDeletes(directory))
        {
            // File.Delete does not throw for a file that is already gone, so such entries simply
            // drop out of the list.
            try { File.Delete(item.PackagePath); }
            catch (IOException) { left.Add(item); }
            catch (UnauthorizedAccessException) { left.Add(item); }
        }
        // A list that never existed is not created, and a list whose packages were all deleted is
        // saved as empty.
        if (File.Exists(PendingPath(directory))) SavePendingDeletes(directory, left);
    }
}
