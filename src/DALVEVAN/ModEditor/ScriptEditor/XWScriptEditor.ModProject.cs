/*
 * Runs the script editor's project side: a list of project files, Ctrl+S saving, a queue of tab
 * closes, diagnostics for the open file, and in-file search. Selecting a listed .cs file opens it
 * in a tab, activating a scene opens it in the scene editor, and dragging any entry hands its
 * absolute path to Godot as "files" drag data. Tab closes pass through _pendingCloseKeys, and an
 * unsaved tab pauses the queue until the confirm dialog is answered. Diagnostics come back
 * asynchronously and are kept only if their tab is still current. Edits in the code edit discard
 * the cached search matches.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DALVEVAN.ModEditor.Core;
using Godot;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// The open mod project: its file list, plain save, closing tabs, the open file's diagnostics
/// and search.
/// </summary>
public partial class XWScriptEditor
{
    private ItemList _scriptList;
    private ItemList _diagnosticList;
    private LineEdit _searchInput;
    private ConfirmationDialog _closeConfirmDialog;

    /// <summary>
    /// Resolves the scene's unique-name nodes and subscribes every handler, so it must run before
    /// anything else here; it also subscribes to _codeEdit and _scriptTabBar, which must already be
    /// assigned.
    /// </summary>
    private void InitializeModProjectFeatures()
    {
        _scriptList = GetNode<ItemList>("%ScriptList");
        _diagnosticList = GetNode<ItemList>("%DiagnosticList");
        _searchInput = GetNode<LineEdit>("%SearchInput");
        _closeConfirmDialog = GetNode<ConfirmationDialog>("%CloseConfirmDialog");
        // List items are paths relative to the project root; for example root "/mods/a" and item
        // "Scripts/X.cs" open "/mods/a/Scripts/X.cs".
        _scriptList.ItemSelected += index => OpenProjectFile(Path.Combine(_activeProjectRoot, _scriptList.GetItemText((int)index)));
        // A scene opens on activation (double-click, Enter): pressing one to drag it into the open scene keeps that scene.
        _scriptList.ItemActivated += index =>
        {
            string path = Path.Combine(_activeProjectRoot, _scriptList.GetItemText((int)index));
            if (path.GetExtension() == "tscn")
                XWEditorInterface.Instance?.OpenScene(path);
        };
        // Only the get-drag-data callable is given; the two empty Callables mean the list never
        // accepts drops itself.
        _scriptList.SetDragForwarding(Callable.From<Vector2, Variant>(GetProjectFileDragData), new Callable(), new Callable());
        _diagnosticList.ItemActivated += JumpToDiagnostic;
        // Typing rebuilds the matches and selects the first one; pressing Enter moves on to the
        // next.
        _searchInput.TextChanged += _ => SelectNextSearchMatch(true);
        _searchInput.TextSubmitted += _ => SelectNextSearchMatch(false);
        _codeEdit.TextChanged += _searchMatches.Clear;
        _scriptTabBar.TabCloseDisplayPolicy = TabBar.CloseButtonDisplayPolicy.ShowActiveOnly;
        // The tab bar reports an index, which maps to a key through _tabKeys because that list
        // follows the tab order.
        _scriptTabBar.TabClosePressed += index => RequestCloseTab(_tabKeys[(int)index]);
        _closeConfirmDialog.Confirmed += () =>
        {
            CloseTabNow(_pendingCloseTabKey);
            ProcessPendingCloses();
        };
        // Cancelling drops the waiting tab and everything still queued, and clears
        // _pendingCloseTabKey so later requests run at once.
        _closeConfirmDialog.Canceled += () =>
        {
            _pendingCloseTabKey = "";
            _pendingCloseKeys.Clear();
        };
    }

    /// <summary>The editor works in root from now on: the language service's project and the file list.</summary>
    public void OpenProject(string root)
    {
        _activeProjectRoot = root;
        UpdateScriptList();
    }

    /// <summary>
    /// Clears first, so a root that does not exist leaves the list empty.
    /// </summary>
    private void UpdateProjectFileList()
    {
        _scriptList.Clear();
        if (Directory.Exists(_activeProjectRoot))
            foreach (var path in XWModProject.ListFiles(_activeProjectRoot))
                _scriptList.AddItem(path);
    }

    /// <summary>A project file dragged to the 2D viewport, in Godot's own "files" drag format.</summary>
    private Variant GetProjectFileDragData(Vector2 atPosition)
    {
        // With exact set to true a point between items yields -1, and the nil Variant returned
        // then starts no drag.
        int index = _scriptList.GetItemAtPosition(atPosition, true);
        if (index < 0)
            return default;
        string path = _scriptList.GetItemText(index);
        _scriptList.SetDragPreview(new Label { Text = path });
        return new Godot.Collections.Dictionary { ["type"] = "files", ["files"] = new[] { Path.Combine(_activeProjectRoot, path) } };
    }

    /// <summary>Scripts open in a tab (or switch to theirs).</summary>
    private void OpenProjectFile(string path)
    {
        // Godot's GetExtension returns the suffix without its dot; scenes are excluded here and
        // open only on activation.
        if (path.GetExtension() != "cs")
            return;
        // Tab keys are the full file paths, so an already open file only switches tabs.
        int index = _tabKeys.IndexOf(path);
        if (index < 0)
            OpenFileAt(path, 0, 0);
        else
        {
            SwitchToTab(index);
            UpdateScriptList();
        }
    }

    /// <summary>
    /// Returns true when it handled the key, so the caller can stop processing it.
    /// </summary>
    private bool HandleProjectShortcut(InputEventKey key)
    {
        if (key.Keycode == Key.S && key.CtrlPressed)
        {
            SaveCurrentTabState();
            // The file is rechecked only after a successful save.
            if (SaveTabWithResult(_currentTabKey, false) == ScriptSaveStatus.Saved)
                _ = CheckCurrentFileAsync();
            return true;
        }
        return false;
    }

    /// <summary>Tabs close in the order asked; one with unsaved changes waits for the player's answer.</summary>
    private void RequestCloseTab(string key)
    {
        // An empty _pendingCloseTabKey means no dialog is waiting; otherwise the key just waits in
        // the queue until the answer arrives.
        _pendingCloseKeys.Enqueue(key);
        if (_pendingCloseTabKey.Length == 0)
            ProcessPendingCloses();
    }

    /// <summary>
    /// Closes queued tabs in order and skips keys that are no longer open, such as duplicates. It
    /// stops at the first tab with unsaved changes and leaves the rest of the queue for after the
    /// dialog.
    /// </summary>
    private void ProcessPendingCloses()
    {
        _pendingCloseTabKey = "";
        SaveCurrentTabState();
        while (_pendingCloseKeys.TryDequeue(out var key))
        {
            if (!_openTabs.TryGetValue(key, out var tab))
                continue;
            if (!tab.HasUnsavedChanges)
            {
                CloseTabNow(key);
                continue;
            }
            _pendingCloseTabKey = key;
            _closeConfirmDialog.DialogText = $"{tab.FilePath.GetFile()} 有未保存的修改，关闭并放弃这些修改？";
            _closeConfirmDialog.PopupCentered();
            return;
        }
    }

    /// <summary>
    /// When the closed tab was current, its neighbour is loaded. With tabs [A,B,C], closing C
    /// (index 2) loads Math.Min(2,1)=1, which is B; closing A loads B, which slid into index 0.
    /// </summary>
    private void CloseTabNow(string key)
    {
        int index = _tabKeys.IndexOf(key);
        if (index < 0)
            return;
        _tabKeys.RemoveAt(index);
        _openTabs.Remove(key);
        if (key == _currentTabKey)
        {
            _currentTabKey = "";
            _searchMatches.Clear();
            _diagnosticEntries.Clear();
            _diagnosticList.Clear();
            if (_tabKeys.Count > 0)
                LoadTabData(_tabKeys[Math.Min(index, _tabKeys.Count - 1)]);
            else
            {
                _loadingTab = true;
                _codeEdit.Text = "";
                _loadingTab = false;
            }
        }
        UpdateScriptList();
        UpdateDebugControls();
    }

    /// <summary>A file was put into the code edit (any tab switch, open or close): the search starts over and the file is checked.</summary>
    private void RestartSearchAndCheck()
    {
        _searchMatches.Clear();
        _ = CheckCurrentFileAsync();
    }

    /// <summary>Fills the diagnostics list with the compiler's errors and warnings for the open file.</summary>
    private async Task CheckCurrentFileAsync()
    {
        // A false result means there is nothing to check; the stamp records the root, path, source
        // and tab key at request time.
        if (!TryCaptureIdeRequest(out var stamp, out var overlay))
            return;
        try
        {
            var errors = await XWCodeErrorChecker.CheckAsync(stamp.ProjectRoot, stamp.FilePath, stamp.Source, overlay);
            // The player may have switched tabs during the await, and results for another tab are
            // dropped.
            if (stamp.TabKey != _currentTabKey)
                return;
            _diagnosticEntries.Clear();
            _diagnosticList.Clear();
            foreach (var error in errors)
            {
                _diagnosticEntries.Add(new DiagnosticListEntry { Diagnostic = error, FilePath = stamp.TabKey });
                _diagnosticList.AddItem($"{(error.IsError ? "错误" : "警告")} {error.Id}  {error.Line + 1}:{error.Column + 1}  {error.Message}");
            }
        }
        catch (Exception exception)
        {
            // On failure a toast appears and the list keeps its previous rows.
            XWEditorInterface.Instance?.ShowToast(exception.GetBaseException().Message, 1);
        }
    }

    /// <summary>
    /// _diagnosticEntries is filled row by row with the list, so an activated row index points at
    /// its entry.
    /// </summary>
    private void JumpToDiagnostic(long index)
    {
        if (index < 0 || index >= _diagnosticEntries.Count)
            return;
        var entry = _diagnosticEntries[(int)index];
        OpenFileAt(entry.FilePath, entry.Diagnostic.Line, entry.Diagnostic.Column);
    }

    /// <summary>Selects the next match of the search text in the open file, from the first one when restart.</summary>
    private void SelectNextSearchMatch(bool restart)
    {
        string query = _searchInput.Text;
        if (restart || _searchMatches.Count == 0)
        {
            _searchMatches.Clear();
            _activeSearchMatch = -1;
            if (query.Length == 0 || !HasFileOpen())
                return;
            for (int line = 0; line < _codeEdit.GetLineCount(); line++)
            {
                string text = _codeEdit.GetLine(line);
                for (int column = text.IndexOf(query, StringComparison.OrdinalIgnoreCase); column >= 0; column = text.IndexOf(query, column + 1, StringComparison.OrdinalIgnoreCase))
                    _searchMatches.Add(new SearchMatch(line, column));
            }
        }
        if (_searchMatches.Count == 0)
            return;
        _activeSearchMatch = (_activeSearchMatch + 1) % _searchMatches.Count;
        var match = _searchMatches[_activeSearchMatch];
        // A match always lies on one line, and the selection spans the query's length.
        _codeEdit.Select(match.Line, match.Column, match.Line, match.Column + query.Length);
        _codeEdit.CenterViewportToCaret();
    }
}
