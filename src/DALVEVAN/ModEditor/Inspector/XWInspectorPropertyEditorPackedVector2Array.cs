/*
 * Mirrors the string editor for PackedVector2Array, holding a Vector2 array and using Vector2.Zero
 * as the default for new elements. Writes replace one slot in place, while appends and removals
 * allocate a resized copy and swap it into the field.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Bridge;

namespace DALVEVAN.ModEditor.Inspector;

public partial class XWInspectorPropertyEditorPackedVector2Array : XWInspectorPropertyEditorPackedArrayBase
{
    private Vector2[] _array = Array.Empty<Vector2>();

    protected override string ArrayTypeName => "PackedVector2Array";
    protected override Variant.Type ElementType => Variant.Type.Vector2;

    protected override Variant GetDefaultElement() => Vector2.Zero;

    protected override int GetArraySize() => _array.Length;

    protected override Variant GetElement(int index) => _array[index];

    protected override void SetElement(int index, Variant value)
    {
        // The index is not checked here, so one outside 0 to length-1 throws
        // IndexOutOfRangeException.
        _array[index] = value.AsVector2();
    }

    protected override void AppendElement(Variant value)
    {
        var newArray = new Vector2[_array.Length + 1];
        _array.CopyTo(newArray, 0);
        // The old length is the new last index: a 3-element array grows to 4 and the value lands
        // in slot 3.
        newArray[_array.Length] = value.AsVector2();
        _array = newArray;
    }

    protected override void RemoveAt(int index)
    {
        var newArray = new Vector2[_array.Length - 1];
        // Copies the elements before the removed index, for example elements 0 and 1 when removing
        // index 2.
        Array.Copy(_array, 0, newArray, 0, index);
        Array.Copy(_array, index + 1, newArray, index, _array.Length - index - 1);
        _array = newArray;
    }

    protected override Variant GetArrayAsVariant() => _array;

    protected override void LoadArrayFromVariant(Variant value)
    {
        if (value.VariantType == Variant.Type.PackedVector2Array)
            _array = value.AsVector2Array();
        else
            _array = Array.Empty<Vector2>();
    }
}
