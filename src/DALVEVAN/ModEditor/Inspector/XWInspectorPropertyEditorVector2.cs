/*
 * Edits a Vector2 property through two spin boxes, one per component. _Ready builds the rows and
 * hooks their change events, UpdateValue loads the property into the boxes, and GetValue rebuilds
 * the vector from them.
 */
using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>
/// 向量2 属性编辑器
/// </summary>
public partial class XWInspectorPropertyEditorVector2 : XWInspectorPropertyEditorBase
{
    private SpinBox _xSpinBox;
    private SpinBox _ySpinBox;

    public override void _Ready()
    {
        base._Ready();
        var container = GetNode<VBoxContainer>("%EditorContainer");
        
        _xSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "x", XWInspectorPropertyEditorFactory.ColorX, 0.001);
        _ySpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "y", XWInspectorPropertyEditorFactory.ColorY, 0.001);

        // Each handler passes the new double value with its component name, so edits are reported
        // one axis at a time.
        _xSpinBox.ValueChanged += (v) => ValueChange(v, "x");
        _ySpinBox.ValueChanged += (v) => ValueChange(v, "y");
    }

    public override void UpdateValue()
    {
        var vector = GetPropertyValue().AsVector2();
        _xSpinBox.Value = vector.X;
        _ySpinBox.Value = vector.Y;
    }

    public override Variant GetValue() => new Vector2((float)_xSpinBox.Value, (float)_ySpinBox.Value);
}
