namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>Tells the editor's views (blueprints, inspector) that a mod script's text changed.</summary>
public static class XWCSharpCodeModel
{
    public static event System.Action<string, string> SourceUpdated;

    public static void RequestSourceUpdate(string path, string text) => SourceUpdated?.Invoke(path, text ?? "");
}
