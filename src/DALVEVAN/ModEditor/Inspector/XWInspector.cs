using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>The inspector: one row per editable property of the edited object that has an editor.</summary>
public partial class XWInspector : VBoxContainer
{
    public void Edit(GodotObject target)
    {
        foreach (var child in GetChildren())
            child.QueueFree();
        if (!IsInstanceValid(target))
            return;
        foreach (var property in target.GetPropertyList())
        {
            if (((PropertyUsageFlags)property["usage"].AsInt64() & PropertyUsageFlags.Editor) == 0)
                continue;
            string name = property["name"].AsString();
            var editor = XWInspectorPropertyEditorFactory.Create(target, name, (Variant.Type)property["type"].AsInt32());
            if (editor == null)
                continue;
            AddChild(new Label { Text = name });
            AddChild(editor);
        }
    }

    /// <summary>Shows the properties' current values again, e.g. after undo.</summary>
    public void Refresh()
    {
        foreach (var child in GetChildren())
            if (child is XWInspectorPropertyEditorBase editor && !editor.IsQueuedForDeletion())
                editor.Refresh();
    }
}
