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
