using Godot;
using DALVEVAN.ModEditor.Core;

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

    private bool _refreshing;

    /// <summary>Deferred: subclasses build their controls after calling this.</summary>
    public override void _Ready()
    {
        if (IsInstanceValid(Target))
            Callable.From(Refresh).CallDeferred();
    }

    /// <summary>Shows the property's value; what the controls write back meanwhile (rounded to their step) is no edit.</summary>
    public void Refresh()
    {
        _refreshing = true;
        UpdateValue();
        _refreshing = false;
    }

    public abstract void UpdateValue();

    public abstract Variant GetValue();

    protected Variant GetPropertyValue() => IsInstanceValid(Target) ? Target.Get(Property) : default;

    protected void SetPropertyValue(Variant value)
    {
        if (!IsInstanceValid(Target))
            return;
        var before = GetPropertyValue();
        Target.Set(Property, value);
        RecordEdit(before);
        EmitSignal(SignalName.PropertyChanged, Property, value);
    }

    /// <summary>Writes one component ("x", "y", ...) through Godot's indexed property path.</summary>
    protected void ValueChange(Variant value, string component)
    {
        if (!IsInstanceValid(Target))
            return;
        var before = GetPropertyValue();
        Target.SetIndexed($"{Property}:{component}", value);
        RecordEdit(before);
        EmitSignal(SignalName.PropertyChanged, Property, GetPropertyValue());
    }

    /// <summary>
    /// One undo action per edit in the edited scene's history; quick edits of one property merge.
    /// A refresh or a write that changed nothing records none.
    /// </summary>
    private void RecordEdit(Variant before)
    {
        var after = GetPropertyValue();
        var manager = XWEditorInterface.Instance?.GetUndoRedoManager();
        if (manager == null || _refreshing || Equals(before.Obj, after.Obj))
            return;
        int historyId = manager.GetObjectHistoryId(Target is Node { Owner: { } owner } ? owner : Target);
        manager.CreateAction($"修改 {Property}", UndoRedo.MergeMode.Ends, historyId);
        manager.AddDoProperty(Target, Property, after);
        manager.AddUndoProperty(Target, Property, before);
        manager.CommitAction();
        manager.SetCurrentHistoryType(historyId);
    }
}
