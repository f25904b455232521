/*
 * Creates real mod projects in a temporary folder and checks XWModProject's output against the mod
 * system's own rules. Each test instance gets a root named with a fresh GUID, and Dispose deletes
 * that root recursively if it was created.
 */
using System;
using System.IO;
using System.Text.Json;
using DALVEVAN.ModEditor.Core;
using DALVEVAN.ModEditor.ModSystem;
using Xunit;

// The editor's joins that run without the engine: the new mod project and its file list.
public class ModEditorJoinTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "xw-project-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, true);
    }

    [Fact]
    public void NewProjectHoldsAManifestTheModSystemAcceptsAndItsEntryScript()
    {
        // Two creations in the same root must give two separate folders; the manifest of the
        // second one gets the id mod_2.
        string first = XWModProject.Create(_root, "author");
        string second = XWModProject.Create(_root, "author");

        var manifest = JsonSerializer.Deserialize<ValriLioManifest>(File.ReadAllText(Path.Combine(second, "manifest.json")))!;
        Assert.NotEqual(first, second);
        Assert.Equal("mod_2", manifest.Id);
        Assert.True(ValriLioMetadataValidation.TryValidate(manifest.Author, manifest.Id, manifest.Version, out _));
        Assert.True(ValriLioRuntimeApi.IsSupported(manifest.RuntimeApi));
        Assert.Equal("ModEntry", manifest.Entry);
        Assert.Contains($"class {manifest.Entry}", File.ReadAllText(Path.Combine(second, XWModProject.EntryScriptPath)));
    }

    [Fact]
    public void FileListShowsScriptsAndScenesButNotHiddenSaveFiles()
    {
        string project = XWModProject.Create(_root, "author");
        File.WriteAllText(Path.Combine(project, "Scenes", "Main.tscn"), "");
        // This file name starts with a dot, as a hidden save-in-progress file does, and the
        // listing has to leave it out.
        File.WriteAllText(Path.Combine(project, "Scripts", ".ModEntry.cs.0.saving"), "");

        // Paths come back relative to the project with forward slashes, and the scene file is
        // listed before the entry script.
        Assert.Equal(["Scenes/Main.tscn", XWModProject.EntryScriptPath], XWModProject.ListFiles(project));
    }
}
