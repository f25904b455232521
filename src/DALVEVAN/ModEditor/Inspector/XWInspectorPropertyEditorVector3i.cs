/*
 * Edits a Vector3I property through three spin boxes. The rows are built like the Vector3
 * editor's, but with 1 passed where that editor passes 0.001, and every value is cast to int
 * before it leaves the editor.
 */
using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>
/// Vector3i属性编辑器
/// </summary>
public partial class XWInspectorPropertyEditorVector3i : XWInspectorPropertyEditorBase
{
    private SpinBox _xSpinBox;
    private SpinBox _ySpinBox;
    private SpinBox _zSpinBox;

    public override void _Ready()
    {
        base._Ready();
        var container = GetNode<VBoxContainer>("%EditorContainer");
        
        _xSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "x", XWInspectorPropertyEditorFactory.ColorX, 1);
        _ySpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "y", XWInspectorPropertyEditorFactory.ColorY, 1);
        _zSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "z", XWInspectorPropertyEditorFactory.ColorZ, 1);

        // The cast truncates toward zero, so a box value of 2.7 is reported as 2 and -2.7 as -2.
        _xSpinBox.ValueChanged += (v) => ValueChange((int)v, "x");
        _ySpinBox.ValueChanged += (v) => ValueChange((int)v, "y");
        _zSpinBox.ValueChanged += (v) => ValueChange((int)v, "z");
    }

    public override void UpdateValue()
    {
        var vector = GetPropertyValue().AsVector3I();
        _xSpinBox.Value = vector.X;
        _ySpinBox.Value = vector.Y;
        _zSpinBox.Value = vector.Z;
    }

    /// <summary>
    /// GetValue truncates the same way as the handlers, so the vector it returns matches the
    /// components they reported.
    /// </summary>
    public override Variant GetValue() => new Vector3I((int)_xSpinBox.Value, (int)_ySpinBox.Value, (int)_zSpinBox.Value);
}
