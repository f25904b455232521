using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>
/// One row of the inspector: edits the property Property of Target. Subclasses build their
/// controls in _Ready, show the property in UpdateValue and report their value in GetValue.
/// </summary>
public abstract partial class XWInspectorPropertyEditorBase : Control
{
    [Signal] public delegate void PropertyChangedEventHandler(string property, Variant value);

    public GodotObject Target { get; set; }
    public string Property { get; set; } = "";

    public override void _Ready()
    {
        if (IsInstanceValid(Target))
            UpdateValue();
    }

    public abstract void UpdateValue();

    public abstract Variant GetValue();

    protected Variant GetPropertyValue() => IsInstanceValid(Target) ? Target.Get(Property) : default;

    protected void SetPropertyValue(Variant value)
    {
        if (!IsInstanceValid(Target))
            return;
        Target.Set(Property, value);
        EmitSignal(SignalName.PropertyChanged, Property, value);
    }

    /// <summary>Writes one component ("x", "y", ...) through Godot's indexed property path.</summary>
    protected void ValueChange(Variant value, string component)
    {
        if (!IsInstanceValid(Target))
            return;
        Target.SetIndexed($"{Property}:{component}", value);
        EmitSignal(SignalName.PropertyChanged, Property, GetPropertyValue());
    }
}
