/*
 * Keeps a PackedStringArray property as a managed string array and overrides the packed-array base
 * hooks to read, write, append, remove and convert to and from Variant. Appends and removals build
 * a new array one slot larger or smaller and replace the field.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Bridge;

namespace DALVEVAN.ModEditor.Inspector;

public partial class XWInspectorPropertyEditorPackedStringArray : XWInspectorPropertyEditorPackedArrayBase
{
    /// <summary>
    /// Starts empty, so GetArraySize reports 0 until a value is loaded.
    /// </summary>
    private string[] _array = Array.Empty<string>();

    protected override string ArrayTypeName => "PackedStringArray";
    protected override Variant.Type ElementType => Variant.Type.String;

    protected override Variant GetDefaultElement() => "";

    protected override int GetArraySize() => _array.Length;

    protected override Variant GetElement(int index) => _array[index];

    protected override void SetElement(int index, Variant value)
    {
        _array[index] = value.AsString();
    }

    protected override void AppendElement(Variant value)
    {
        var newArray = new string[_array.Length + 1];
        _array.CopyTo(newArray, 0);
        newArray[_array.Length] = value.AsString();
        _array = newArray;
    }

    protected override void RemoveAt(int index)
    {
        var newArray = new string[_array.Length - 1];
        Array.Copy(_array, 0, newArray, 0, index);
        // Shifts the tail left over the removed slot: with length 4 and index 1, the first copy
        // keeps element 0 and this one moves elements 2 and 3 into slots 1 and 2.
        Array.Copy(_array, index + 1, newArray, index, _array.Length - index - 1);
        _array = newArray;
    }

    protected override Variant GetArrayAsVariant() => _array;

    protected override void LoadArrayFromVariant(Variant value)
    {
        // A Variant of any other type resets the editor to an empty array.
        if (value.VariantType == Variant.Type.PackedStringArray)
            _array = value.AsStringArray();
        else
            _array = Array.Empty<string>();
    }
}
