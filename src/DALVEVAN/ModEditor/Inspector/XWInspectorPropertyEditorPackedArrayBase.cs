/*
 * Builds a header label, a rows container and an add button once in _Ready, then relies on the
 * base class's deferred Refresh to call UpdateValue, which loads the subclass's typed array from
 * the property and rebuilds one row per element. Every change goes through Edit: the subclass
 * mutates its held array, then the whole array is written to Target through SetPropertyValue,
 * which also records undo. Adding and removing rebuild the rows because indices shift, while
 * typing into an element leaves the rows in place.
 */
using Godot;

namespace DALVEVAN.ModEditor.Inspector;

/// <summary>
/// Editor for a packed array: a size header, one row per element with a remove button, and an
/// add button. Subclasses hold the typed array; every edit writes the whole array back.
/// </summary>
public abstract partial class XWInspectorPropertyEditorPackedArrayBase : XWInspectorPropertyEditorBase
{
    private VBoxContainer _rows;
    private Label _header;

    protected abstract string ArrayTypeName { get; }
    protected abstract Variant.Type ElementType { get; }
    protected abstract Variant GetDefaultElement();
    protected abstract int GetArraySize();
    protected abstract Variant GetElement(int index);
    protected abstract void SetElement(int index, Variant value);
    protected abstract void AppendElement(Variant value);
    protected abstract void RemoveAt(int index);
    protected abstract Variant GetArrayAsVariant();
    protected abstract void LoadArrayFromVariant(Variant value);

    public override void _Ready()
    {
        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _header = new Label();
        _rows = new VBoxContainer();
        var add = new Button { Text = "+ 添加元素" };
        add.Pressed += () => Edit(() => AppendElement(GetDefaultElement()));
        box.AddChild(_header);
        box.AddChild(_rows);
        box.AddChild(add);
        AddChild(box);
        // Called after the controls exist, because the deferred Refresh it queues ends in Rebuild,
        // which uses _header and _rows.
        base._Ready();
    }

    public override void UpdateValue()
    {
        LoadArrayFromVariant(GetPropertyValue());
        Rebuild();
    }

    public override Variant GetValue() => GetArrayAsVariant();

    /// <summary>
    /// With rebuild false the row being edited is kept; rebuilding would free the SpinBox or
    /// LineEdit the user is typing in.
    /// </summary>
    private void Edit(System.Action change, bool rebuild = true)
    {
        change();
        SetPropertyValue(GetArrayAsVariant());
        if (rebuild)
            Rebuild();
    }

    private void Rebuild()
    {
        _header.Text = $"{ArrayTypeName} (size {GetArraySize()})";
        // QueueFree leaves the old rows attached until the end of the frame, and the new rows are
        // appended after them.
        foreach (var child in _rows.GetChildren())
            child.QueueFree();
        for (int i = 0; i < GetArraySize(); i++)
        {
            // The for variable i is shared by every iteration, so the closures below need this
            // per-iteration copy; otherwise each one would see the final size.
            int index = i;
            var row = new HBoxContainer();
            row.AddChild(new Label { Text = index.ToString() });
            if (ElementType == Variant.Type.Vector2)
            {
                var value = GetElement(index).AsVector2();
                var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                var x = XWInspectorPropertyEditorFactory.CreateVectorRow(column, "x", XWInspectorPropertyEditorFactory.ColorX, 0.001);
                var y = XWInspectorPropertyEditorFactory.CreateVectorRow(column, "y", XWInspectorPropertyEditorFactory.ColorY, 0.001);
                // The values are set before the ValueChanged handlers are attached, so filling the
                // boxes records no edit.
                x.Value = value.X;
                y.Value = value.Y;
                // Both handlers rebuild the element from both boxes, so changing x keeps the
                // current y.
                x.ValueChanged += _ => Edit(() => SetElement(index, new Vector2((float)x.Value, (float)y.Value)), false);
                y.ValueChanged += _ => Edit(() => SetElement(index, new Vector2((float)x.Value, (float)y.Value)), false);
                row.AddChild(column);
            }
            else
            {
                // Elements that are not Vector2 are shown and written back as text.
                var text = new LineEdit { Text = GetElement(index).AsString(), SizeFlagsHorizontal = SizeFlags.ExpandFill };
                text.TextChanged += value => Edit(() => SetElement(index, value), false);
                row.AddChild(text);
            }
            var remove = new Button { Text = "×" };
            // After removal the rows are rebuilt and renumbered; removing index 1 of three
            // elements leaves two rows labelled 0 and 1.
            remove.Pressed += () => Edit(() => RemoveAt(index));
            row.AddChild(remove);
            _rows.AddChild(row);
        }
    }
}
