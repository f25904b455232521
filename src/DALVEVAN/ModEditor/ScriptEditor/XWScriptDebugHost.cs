using Godot;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// Holds what a script debug run creates: the preview root that the mod's nodes go under, and
/// the id of the main thread the run starts on.
/// </summary>
public partial class XWScriptDebugHost : Node
{
    public int MainThreadId { get; } = System.Environment.CurrentManagedThreadId;

    /// <summary>One host per editor, kept as its child.</summary>
    public static XWScriptDebugHost GetOrCreate(Node owner)
    {
        if (owner.GetNodeOrNull<XWScriptDebugHost>(nameof(XWScriptDebugHost)) is { } host)
            return host;
        host = new XWScriptDebugHost { Name = nameof(XWScriptDebugHost) };
        owner.AddChild(host);
        return host;
    }

    public Node CreatePreviewRoot()
    {
        var root = new Node2D { Name = "DebugPreviewRoot" };
        AddChild(root);
        return root;
    }
}
