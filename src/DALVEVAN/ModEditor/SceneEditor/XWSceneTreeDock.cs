/*
 * Shows a scene's node hierarchy as a Tree and reports the user's row selection through
 * NodeSelected. ShowScene rebuilds every row recursively and maps each node to its row; SelectNode
 * uses that map to select a row from code. The _mirroring flag, set around SetSelected, makes the
 * ItemSelected handler skip the signal, so a selection mirrored from the editor does not echo
 * back.
 */
using System.Collections.Generic;
using Godot;
using DALVEVAN.ModEditor.Core;

namespace DALVEVAN.ModEditor.SceneEditor;

/// <summary>The scene tree dock: the open scene's nodes, with the editor's selection mirrored.</summary>
public partial class XWSceneTreeDock : Tree, XWEditorInterface.ISceneTreeDock
{
    [Signal] public delegate void NodeSelectedEventHandler(Node node);

    private readonly Dictionary<Node, TreeItem> _items = new();
    private bool _mirroring;

    public override void _Ready()
    {
        ItemSelected += () =>
        {
            if (!_mirroring)
                EmitSignal(SignalName.NodeSelected, GetSelected().GetMetadata(0));
        };
    }

    public void ShowScene(Node sceneRoot)
    {
        Clear();
        // Clearing the map with the tree keeps nodes of the previous scene from being found.
        _items.Clear();
        if (IsInstanceValid(sceneRoot))
            AddNode(sceneRoot, null);
    }

    private void AddNode(Node node, TreeItem parent)
    {
        var item = CreateItem(parent);
        item.SetText(0, node.Name);
        item.SetMetadata(0, node);
        _items[node] = item;
        foreach (var child in node.GetChildren())
            AddNode(child, item);
    }

    /// <summary>Selects node's row; NodeSelected is emitted only when emitSignal.</summary>
    public void SelectNode(Node node, bool emitSignal)
    {
        // Nodes outside the shown scene are ignored.
        if (!_items.TryGetValue(node, out var item))
            return;
        _mirroring = !emitSignal;
        SetSelected(item, 0);
        _mirroring = false;
        ScrollToItem(item);
    }
}
