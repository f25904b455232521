using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// File operations on the mods folder. Installing replaces a package only after the new one has
/// been read successfully and puts the old one back on any failure; deleting waits for the next
/// start, when no mod assembly holds the package open.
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
            try { File.Delete(item.PackagePath); }
            catch (IOException) { left.Add(item); }
            catch (UnauthorizedAccessException) { left.Add(item); }
        }
        if (File.Exists(PendingPath(directory))) SavePendingDeletes(directory, left);
    }

    internal static ValriLioManifest Install(string directory, string source)
    {
        Directory.CreateDirectory(directory);
        if (!ModLoader.TryReadPackageMetadata(source, out var manifest, out _, out _, out string diagnostic, false, out _))
            throw new InvalidDataException(diagnostic);
        string target = Path.Combine(directory, manifest.Id + ".pmod"), staged = target + ".tmp", backup = target + ".bak";
        File.Copy(source, staged, true);
        bool replaced = File.Exists(target);
        try
        {
            if (replaced) File.Move(target, backup, true);
            File.Move(staged, target);
            if (replaced) File.Delete(backup);
        }
        catch
        {
            // Roll back: the previous package is restored and the staged copy dropped.
            if (replaced && File.Exists(backup)) File.Move(backup, target, true);
            File.Delete(staged);
            throw;
        }
        var pending = LoadPendingDeletes(directory);
        if (pending.RemoveAll(item => string.Equals(item.ModId, manifest.Id, StringComparison.OrdinalIgnoreCase)) > 0)
            SavePendingDeletes(directory, pending);
        return manifest;
    }
}
