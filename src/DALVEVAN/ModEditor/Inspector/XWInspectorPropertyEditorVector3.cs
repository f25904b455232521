/*
 * Edits a Vector3 property through three spin boxes labelled x, y and z. _Ready must run before
 * UpdateValue or GetValue, because it creates the boxes those methods read. Edits go out one
 * component at a time through ValueChange, and GetValue rebuilds the whole vector from the boxes.
 */
using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>
/// 向量3 属性编辑器
/// </summary>
public partial class XWInspectorPropertyEditorVector3 : XWInspectorPropertyEditorBase
{
    private SpinBox _xSpinBox;
    private SpinBox _ySpinBox;
    private SpinBox _zSpinBox;

    public override void _Ready()
    {
        base._Ready();
        var container = GetNode<VBoxContainer>("%EditorContainer");
        
        _xSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "x", XWInspectorPropertyEditorFactory.ColorX, 0.001);
        _ySpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "y", XWInspectorPropertyEditorFactory.ColorY, 0.001);
        _zSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(container, "z", XWInspectorPropertyEditorFactory.ColorZ, 0.001);

        _xSpinBox.ValueChanged += (v) => ValueChange(v, "x");
        _ySpinBox.ValueChanged += (v) => ValueChange(v, "y");
        _zSpinBox.ValueChanged += (v) => ValueChange(v, "z");
    }

    public override void UpdateValue()
    {
        // Setting Value on a Godot SpinBox raises ValueChanged when the number changes, so loading
        // a property also runs the handlers above.
        var vector = GetPropertyValue().AsVector3();
        _xSpinBox.Value = vector.X;
        _ySpinBox.Value = vector.Y;
        _zSpinBox.Value = vector.Z;
    }

    /// <summary>
    /// The boxes hold doubles, and the casts narrow them to the float components that Vector3
    /// stores.
    /// </summary>
    public override Variant GetValue() => new Vector3((float)_xSpinBox.Value, (float)_ySpinBox.Value, (float)_zSpinBox.Value);
}
