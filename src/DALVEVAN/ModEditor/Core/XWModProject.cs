using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DALVEVAN.ModEditor.ModSystem;

namespace DALVEVAN.ModEditor.Core;

/// <summary>
/// A mod project folder: manifest.json as the mod system reads it from a package, and the
/// scripts, scenes and images the editor works on.
/// </summary>
public static class XWModProject
{
    public const string ProjectsPath = "user://mod_projects";
    public const string EntryScriptPath = "Scripts/ModEntry.cs";
    public const string MainScenePath = "Scenes/Main.tscn";

    private static readonly string[] ListedExtensions = [".cs", ".tscn", ".png"];

    private const string EntryScript =
        "using DALVEVAN.ModEditor.ModSystem;\n\npublic static class ModEntry\n{\n    public static void Initialize(ValriLioRuntimeContext context)\n    {\n    }\n}\n";

    /// <summary>Creates mod_N (the first free N) under projectsDirectory, with its manifest and entry script.</summary>
    public static string Create(string projectsDirectory, string author)
    {
        int number = 1;
        while (Directory.Exists(Path.Combine(projectsDirectory, $"mod_{number}")))
            number++;
        string id = $"mod_{number}";
        string root = Path.Combine(projectsDirectory, id);
        Directory.CreateDirectory(Path.Combine(root, "Scripts"));
        Directory.CreateDirectory(Path.Combine(root, "Scenes"));
        var manifest = new ValriLioManifest { Id = id, Name = id, Version = "0.1.0", Author = author, Entry = "ModEntry" };
        File.WriteAllText(Path.Combine(root, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(Path.Combine(root, EntryScriptPath), EntryScript);
        return root;
    }

    /// <summary>The project's scripts, scenes and images, root-relative; hidden files and build output are left out.</summary>
    public static List<string> ListFiles(string root) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .Where(path => ListedExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)
                && !path.Split('/').Any(part => part is "bin" or "obj" || part.StartsWith('.')))
            .OrderBy(path => path, StringComparer.Ordinal)
            .ToList();
}
