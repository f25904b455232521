using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.Core;

/// <summary>
/// The mod editor's undo history, one Godot UndoRedo per edited scene (its history id) like
/// Godot's EditorUndoRedoManager, which exists only inside the Godot editor.
/// </summary>
public partial class XWUndoRedoManager : RefCounted
{
    private readonly Dictionary<int, UndoRedo> _histories = new();
    private readonly Dictionary<ulong, int> _objectHistories = new();
    private UndoRedo _pending;

    public int CurrentHistoryId { get; private set; }

    /// <summary>Each scene root gets its own history; ids start at 1 (0 is the global history).</summary>
    public int GetObjectHistoryId(GodotObject sceneRoot)
    {
        if (!IsInstanceValid(sceneRoot))
            return 0;
        ulong key = sceneRoot.GetInstanceId();
        if (!_objectHistories.TryGetValue(key, out int id))
            _objectHistories[key] = id = _objectHistories.Count + 1;
        return id;
    }

    public void SetCurrentHistoryType(int historyId) => CurrentHistoryId = historyId;

    public void CreateAction(string name, UndoRedo.MergeMode mergeMode = UndoRedo.MergeMode.Disable, int historyId = 0)
    {
        if (!_histories.TryGetValue(historyId, out _pending))
            _histories[historyId] = _pending = new UndoRedo();
        _pending.CreateAction(name, mergeMode);
    }

    public void AddDoProperty(GodotObject target, StringName property, Variant value) => _pending.AddDoProperty(target, property, value);
    public void AddUndoProperty(GodotObject target, StringName property, Variant value) => _pending.AddUndoProperty(target, property, value);
    public void AddDoMethod(GodotObject target, StringName method, params Variant[] args) => _pending.AddDoMethod(Callable.From(() => target.Call(method, args)));
    public void AddUndoMethod(GodotObject target, StringName method, params Variant[] args) => _pending.AddUndoMethod(Callable.From(() => target.Call(method, args)));

    public void CommitAction()
    {
        _pending.CommitAction();
        _pending = null;
    }

    /// <summary>Undoes the current history's last action; false when there is none.</summary>
    public bool Undo() => _histories.TryGetValue(CurrentHistoryId, out var history) && history.Undo();

    public bool Redo() => _histories.TryGetValue(CurrentHistoryId, out var history) && history.Redo();
}
