using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>Shared pieces of the inspector's property editors.</summary>
public static class XWInspectorPropertyEditorFactory
{
    // Godot's own axis colours.
    public static readonly Color ColorX = new(0.96f, 0.37f, 0.37f);
    public static readonly Color ColorY = new(0.53f, 0.84f, 0.01f);
    public static readonly Color ColorZ = new(0.16f, 0.55f, 0.96f);
    public static readonly Color ColorW = new(0.8f, 0.8f, 0.8f);

    /// <summary>
    /// The editor for a property of this type, or null when there is none. Vector editors build
    /// their rows in %EditorContainer; the editor takes its content's minimum size.
    /// </summary>
    public static XWInspectorPropertyEditorBase Create(GodotObject target, string property, Variant.Type type)
    {
        XWInspectorPropertyEditorBase editor = type switch
        {
            Variant.Type.Vector2 => new XWInspectorPropertyEditorVector2(),
            Variant.Type.Vector3 => new XWInspectorPropertyEditorVector3(),
            Variant.Type.Vector3I => new XWInspectorPropertyEditorVector3i(),
            Variant.Type.Vector4 => new XWInspectorPropertyEditorVector4(),
            Variant.Type.PackedStringArray => new XWInspectorPropertyEditorPackedStringArray(),
            Variant.Type.PackedVector2Array => new XWInspectorPropertyEditorPackedVector2Array(),
            _ => null
        };
        if (editor == null)
            return null;
        editor.Target = target;
        editor.Property = property;
        editor.ChildEnteredTree += child =>
        {
            if (child is Control content)
                content.MinimumSizeChanged += () => editor.CustomMinimumSize = content.GetCombinedMinimumSize();
        };
        var container = new VBoxContainer { Name = "EditorContainer", UniqueNameInOwner = true };
        editor.AddChild(container);
        container.Owner = editor;
        container.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        return editor;
    }

    /// <summary>Adds a "label  [spin box]" row to container and returns the box.</summary>
    public static SpinBox CreateVectorRow(Container container, string label, Color color, double step)
    {
        var row = new HBoxContainer();
        var name = new Label { Text = label, CustomMinimumSize = new Vector2(16f, 0f) };
        name.AddThemeColorOverride("font_color", color);
        var spinBox = new SpinBox
        {
            Step = step,
            AllowGreater = true,
            AllowLesser = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        row.AddChild(name);
        row.AddChild(spinBox);
        container.AddChild(row);
        return spinBox;
    }
}
