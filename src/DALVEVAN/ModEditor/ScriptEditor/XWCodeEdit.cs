using Godot;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>The script editor's code view.</summary>
public partial class XWCodeEdit : CodeEdit
{
    public void ToggleBreakpoint(int line) => SetLineAsBreakpoint(line, !IsLineBreakpointed(line));
}
