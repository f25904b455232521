/*
 * Edits a Vector4 property through four spin boxes built in _Ready, one per component. Edits go
 * out through ValueChange tagged with the component name, UpdateValue copies the property into the
 * boxes, and GetValue rebuilds a Vector4 from them; the boxes are null until _Ready runs.
 */
using Godot;

namespace DALVEVAN.ModEditor.Inspector;

public partial class XWInspectorPropertyEditorVector4 : XWInspectorPropertyEditorBase
{
	private SpinBox _xSpinBox;
	private SpinBox _ySpinBox;
	private SpinBox _zSpinBox;
	private SpinBox _wSpinBox;

	public override void _Ready()
	{
		base._Ready();

		// The "%" prefix looks up a scene unique name, so the container is found wherever it sits
		// in this node's scene.
		var editorContainer = GetNode<VBoxContainer>("%EditorContainer");

		_xSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(editorContainer, "x", XWInspectorPropertyEditorFactory.ColorX, 0.001);
		_ySpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(editorContainer, "y", XWInspectorPropertyEditorFactory.ColorY, 0.001);
		_zSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(editorContainer, "z", XWInspectorPropertyEditorFactory.ColorZ, 0.001);
		_wSpinBox = XWInspectorPropertyEditorFactory.CreateVectorRow(editorContainer, "w", XWInspectorPropertyEditorFactory.ColorW, 0.001);

		// Each handler tags the new value with its axis so the base class knows which component
		// changed.
		_xSpinBox.ValueChanged += (v) => ValueChange((Variant)v, "x");
		_ySpinBox.ValueChanged += (v) => ValueChange((Variant)v, "y");
		_zSpinBox.ValueChanged += (v) => ValueChange((Variant)v, "z");
		_wSpinBox.ValueChanged += (v) => ValueChange((Variant)v, "w");
	}

	public override void UpdateValue()
	{
		var value = GetPropertyValue().AsVector4();

		_xSpinBox.Value = value.X;
		_ySpinBox.Value = value.Y;
		_zSpinBox.Value = value.Z;
		_wSpinBox.Value = value.W;
	}

	public override Variant GetValue()
	{
		// SpinBox values are doubles, so each is narrowed to float to fit Vector4.
		return new Vector4((float)_xSpinBox.Value, (float)_ySpinBox.Value, (float)_zSpinBox.Value, (float)_wSpinBox.Value);
	}
}
