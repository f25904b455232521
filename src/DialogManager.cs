using System.Collections.Generic;
using Godot;

/// <summary>
/// Opens the game's dialogs by name (a scene under res://Prefab/GUI/Dialog/). A dialog can be
/// prepared ahead of time, so opening it later costs no scene load, and the opened one is that
/// prepared instance.
/// </summary>
public partial class DialogManager : Node
{
    public static DialogManager Instance { get; private set; }

    private readonly Dictionary<string, DialogBoxBase> _prepared = new();

    public override void _EnterTree()
    {
        Instance = this;
        // Dialogs such as the pause's restart dialog get input while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public DialogBoxBase PrepareDialog(string name)
    {
        if (!_prepared.TryGetValue(name, out var dialog) || !IsInstanceValid(dialog))
            _prepared[name] = dialog = GD.Load<PackedScene>($"res://Prefab/GUI/Dialog/{name}.tscn").Instantiate<DialogBoxBase>();
        return dialog;
    }

    public DialogBoxBase DialogCreate(string name)
    {
        var dialog = PrepareDialog(name);
        // A closed dialog frees itself, so the next open prepares a new one.
        _prepared.Remove(name);
        AddChild(dialog);
        return dialog;
    }
}
