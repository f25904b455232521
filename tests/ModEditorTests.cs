/*
 * Drives the mod editor's C# service, its error checker, the blueprint link marker and private
 * helpers of XW2DViewport, all without the engine. The constructor writes Greeter.cs at the root
 * and Scripts/Program.cs, which calls Greeter.Hello twice, so every lookup has to cross files and
 * folders. Dispose removes the whole root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DALVEVAN.ModEditor.SceneEditor;
using DALVEVAN.ModEditor.ScriptEditor;
using Godot;
using Xunit;

// Pure parts of the mod editor only: nothing here may construct a GodotObject or call GD.*.
public class ModEditorTests : IDisposable
{
    private const string Greeter = "namespace Demo;\npublic class Greeter\n{\n    public static string Hello(string name) => \"Hi \" + name;\n}\n";
    private const string Program = "namespace Demo;\npublic static class Program\n{\n    public static string Run() => Greeter.Hello(\"a\") + Greeter.Hello(\"b\");\n}\n";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "xw-ide-" + Guid.NewGuid().ToString("N"));
    private string GreeterPath => Path.Combine(_root, "Greeter.cs");
    private string ProgramPath => Path.Combine(_root, "Scripts", "Program.cs");

    public ModEditorTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "Scripts"));
        File.WriteAllText(GreeterPath, Greeter);
        File.WriteAllText(ProgramPath, Program);
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Returns the index one past the first match, which puts the caret inside the word rather than
    /// just before it; text that is not found gives 0.
    /// </summary>
    private static int OffsetOf(string source, string text) => source.IndexOf(text, StringComparison.Ordinal) + 1;

    [Fact]
    public async Task DefinitionOfACallLeadsToItsDeclarationInAnotherFile()
    {
        // The first Hello in the text is the call Greeter.Hello("a"), and the overlay is null, so
        // Greeter.cs is read from disk.
        var info = await XWCSharpIdeService.GetSymbolInfoAsync(_root, ProgramPath, Program, OffsetOf(Program, "Hello"), null);
        Assert.Equal("Hello", info.Name);
        Assert.Equal(Path.GetFullPath(GreeterPath), info.Definition.FilePath);
        // Line and column are zero-based and point at the name inside the declaration in
        // Greeter.cs.
        Assert.Equal((3, 25), (info.Definition.Line, info.Definition.Column));
        // A plain symbol lookup returns no reference list.
        Assert.Empty(info.References);
    }

    [Fact]
    public async Task ReferencesListTheDeclarationAndEveryUseSortedByFile()
    {
        var info = await XWCSharpIdeService.FindReferencesAsync(_root, GreeterPath, Greeter, OffsetOf(Greeter, "Hello"), null);
        Assert.Equal(3, info.References.Count);
        Assert.Equal(Path.GetFullPath(GreeterPath), info.References[0].FilePath);
        Assert.All(info.References.Skip(1), reference => Assert.Equal(3, reference.Line));
        Assert.Equal(info.References[1].Preview, info.References[2].Preview);
    }

    [Fact]
    public async Task UnsavedTextInTheOverlayWinsOverTheDisk()
    {
        // The overlay maps a path to unsaved text. Hallo exists only in memory in both files, so a
        // definition can be found only if the overlay is read in place of the disk copy.
        var overlay = new Dictionary<string, string> { [GreeterPath] = Greeter.Replace("Hello", "Hallo") };
        string program = Program.Replace("Hello", "Hallo");
        var info = await XWCSharpIdeService.GetSymbolInfoAsync(_root, ProgramPath, program, OffsetOf(program, "Hallo"), overlay);
        Assert.Equal("Hallo", info.Name);
        Assert.NotNull(info.Definition);
    }

    [Fact]
    public async Task RenamePreviewChangesEveryFileAndRejectsInvalidNames()
    {
        // Renaming the class reaches both files: each edit carries the whole old and new text of
        // one file.
        var preview = await XWCSharpIdeService.PreviewRenameAsync(_root, GreeterPath, Greeter, OffsetOf(Greeter, "Greeter"), "Welcomer", null);
        Assert.Equal(("Greeter", "Welcomer"), (preview.OldName, preview.NewName));
        Assert.Equal(2, preview.Edits.Count);
        Assert.All(preview.Edits, edit => Assert.DoesNotContain("Greeter", edit.NewText));
        Assert.Contains(preview.Edits, edit => edit.NewText.Contains("Welcomer.Hello(\"a\") + Welcomer.Hello(\"b\")"));
        Assert.Equal(Program, preview.Edits.Single(edit => edit.FilePath.EndsWith("Program.cs")).OldText);
        // A name that is not a valid identifier returns null, and so does a caret on the string
        // keyword, which has no renameable symbol.
        Assert.Null(await XWCSharpIdeService.PreviewRenameAsync(_root, GreeterPath, Greeter, OffsetOf(Greeter, "Greeter"), "1bad", null));
        Assert.Null(await XWCSharpIdeService.PreviewRenameAsync(_root, GreeterPath, Greeter, OffsetOf(Greeter, "string"), "text", null));
    }

    [Fact]
    public void FormatIndentsTheDocumentOrOnlyTheSelection()
    {
        const string source = "class A{void M(){int x=1;}}\nclass B{void N(){int y=2;}}";
        string all = XWCSharpIdeService.Format(source);
        Assert.Contains("int x = 1;", all);
        Assert.Contains("int y = 2;", all);
        // The span from 0 to the first newline covers only class A, so class B is left exactly as
        // written.
        string first = XWCSharpIdeService.Format(source, 0, source.IndexOf('\n'));
        Assert.Contains("int x = 1;", first);
        Assert.Contains("class B{void N(){int y=2;}}", first);
    }

    [Fact]
    public async Task QuickFixOffersTheMissingUsing()
    {
        const string source = "class A\n{\n    StringBuilder b;\n}\n";
        var fixes = await XWCSharpIdeService.GetQuickFixesAsync(_root, Path.Combine(_root, "A.cs"), source, 2, null);
        var fix = Assert.Single(fixes, item => item.Title == "using System.Text;");
        Assert.StartsWith("using System.Text;", fix.NewSource);
        // The fix's NewSource is the whole document with the using line placed at its top.
        Assert.Empty(await XWCSharpIdeService.GetQuickFixesAsync(_root, Path.Combine(_root, "A.cs"), source, 0, null));
    }

    [Fact]
    public async Task ErrorCheckerReportsZeroBasedPositions()
    {
        var errors = await XWCodeErrorChecker.CheckAsync(_root, GreeterPath, Greeter + "class C { int M() { return \"x\"; } }", null);
        var error = Assert.Single(errors);
        Assert.Equal(("CS0029", 5, 27, true), (error.Id, error.Line, error.Column, error.IsError));
    }

    [Fact]
    public void BlueprintMarkerMakesAScriptLinked()
    {
        Assert.Equal(XWBlueprintGeneratedCSharpPolicy.LinkState.Linked,
            XWBlueprintGeneratedCSharpPolicy.Classify(XWBlueprintGeneratedCSharpPolicy.Marker + "res://bp/a.xwbp>\r\nclass A {}", out string source));
        Assert.Equal("res://bp/a.xwbp", source);
        Assert.Equal(XWBlueprintGeneratedCSharpPolicy.LinkState.None, XWBlueprintGeneratedCSharpPolicy.Classify("class A {}", out source));
        // Without the marker the state is None and the out path is empty.
        Assert.Equal("", source);
    }

    /// <summary>
    /// When object[] is asked for, the argument array itself is returned. Reflection writes out and
    /// ref results back into that array, so a test can read them from it.
    /// </summary>
    private static T Call<T>(string name, params object[] args)
    {
        var method = typeof(XW2DViewport).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
        object result = method.Invoke(null, args);
        if (typeof(T) == typeof(object[]))
            return (T)(object)args;
        return (T)result;
    }

    [Fact]
    public void BestSnapPicksTheNearestTargetWithinTheThreshold()
    {
        // Distances are 3 for 100→103 and 1 for 150→149. The nearer one wins, so the fourth
        // argument comes back as 149 − 150 = -1 and the fifth as 149.
        var args = Call<object[]>("TryFindBestSnap", new float[] { 100f, 150f }, new List<float> { 103f, 149f }, 4f, 0f, 0f);
        Assert.Equal((-1f, 149f), ((float)args[3], (float)args[4]));
        // A distance equal to the threshold of 4 still snaps; 104.01 is just over it.
        Assert.True(Call<bool>("TryFindBestSnap", new float[] { 100f }, new List<float> { 104f }, 4f, 0f, 0f));
        Assert.False(Call<bool>("TryFindBestSnap", new float[] { 100f }, new List<float> { 104.01f }, 4f, 0f, 0f));
        args = Call<object[]>("TryFindBestSnap", new float[] { 10f }, new List<float>(), 4f, 0f, 0f);
        // With no targets the fourth argument keeps its initial 0.
        Assert.Equal(0f, (float)args[3]);
    }

    [Fact]
    public void VectorTransformsUseOnlyTheBasis()
    {
        var transform = new Transform2D(0f, new Vector2(2f, 2f), 0f, new Vector2(10f, 0f));
        // The scale of 2 doubles the vector and the translation of (10, 0) is left out, so (1, 0)
        // becomes (2, 0).
        Assert.Equal(new Vector2(2f, 0f), Call<Vector2>("TransformVector", transform, new Vector2(1f, 0f)));
        var rotated = new Transform2D(Mathf.Pi / 2f, new Vector2(5f, 7f));
        // A rotated and translated transform followed by its inverse has to return the original
        // vector, within float error.
        var back = Call<Vector2>("InverseTransformVector", rotated, Call<Vector2>("TransformVector", rotated, new Vector2(3f, -2f)));
        Assert.True(back.IsEqualApprox(new Vector2(3f, -2f)));
    }

    [Fact]
    public void SnapValueRoundsToTheStepAndZeroStepTurnsItOff()
    {
        // 19 / 12 ≈ 1.58 rounds to 2 steps, which gives 24; a step of 0 returns the value
        // unchanged.
        Assert.Equal(24f, Call<float>("SnapValue", 19f, 12f));
        Assert.Equal(13f, Call<float>("SnapValue", 13f, 0f));
    }
}
