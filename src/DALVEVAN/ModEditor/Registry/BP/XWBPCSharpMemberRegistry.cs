using System;

namespace DALVEVAN.ModEditor.Registry.BP;

/// <summary>The C# members that blueprints can call; a saved script makes its members stale.</summary>
public sealed class XWBPCSharpMemberRegistry
{
    public static XWBPCSharpMemberRegistry Instance { get; } = new();

    public event Action<string> ScriptSaved;

    public void NotifyScriptSaved(string path) => ScriptSaved?.Invoke(path);
}
