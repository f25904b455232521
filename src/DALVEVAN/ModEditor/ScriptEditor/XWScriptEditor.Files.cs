/*
 * Keeps each open script tab in step with its file on disk and with the one shared code edit. A
 * tab holds a baseline of its file (existence, byte length, SHA-256 of the decoded text, modified
 * time) from its last read or save. RefreshTabExternalState compares a fresh read with that
 * baseline: it reloads a clean tab or records a conflict under unsaved edits. SaveTabWithResult
 * passes the baseline as the expected state to the atomic write. Switching tabs copies the code
 * edit back into the outgoing tab with SaveCurrentTabState before LoadTabData pushes in the
 * incoming tab's text, caret, scroll and breakpoints, while a one-second timer calls
 * ScanExternalChangesFromWatcher.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DALVEVAN.ModEditor.Core;
using DALVEVAN.ModEditor.Registry.BP;
using Godot;
using Timer = Godot.Timer;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// Tabs, saving and the disk baseline each tab compares against to detect external changes.
/// </summary>
public partial class XWScriptEditor
{
    /// <summary>
    /// Public outcome of a save; LastSaveStatus keeps the latest and is set on every return path of
    /// SaveTabWithResult.
    /// </summary>
    public enum ScriptSaveStatus { Saved, ReadOnly, Conflict, WriteFailed }

    /// <summary>
    /// Mapped by the switch in SaveTabWithResult: ReadOnly and Conflict map through by name, while
    /// IoError and None both become WriteFailed.
    /// </summary>
    private enum AtomicWriteFailureKind { None, IoError, ReadOnly, Conflict }

    /// <summary>What a script file held when read; Exists false for a path with no file yet.</summary>
    private readonly record struct ScriptDiskSnapshot(bool Exists, long ByteLength, string ContentHash, string Text, ulong ModifiedTime);

    public ScriptSaveStatus LastSaveStatus { get; private set; } = ScriptSaveStatus.Saved;
    public int AtomicSaveCount { get; private set; }
    public int SaveAsRollbackCount { get; private set; }
    public int ExternalConflictReloadCount { get; private set; }
    public int ExternalConflictWatcherScanCount { get; private set; }

    // Set while a tab's text is put into the code edit, so that change is not an edit.
    private bool _loadingTab;

    /// <summary>
    /// Lookups with % need those nodes marked as unique names in the scene. The watcher is added
    /// before SetWorkspaceActive runs, since that call starts or stops it.
    /// </summary>
    public override void _Ready()
    {
        _scriptTabBar = GetNode<TabBar>("%ScriptTabBar");
        _codeEdit = GetNode<XWCodeEdit>("%CodeEdit");
        _externalConflictDiffWindow = GetNode<Window>("%ExternalConflictDiffWindow");
        _externalConflictEditorText = GetNode<TextEdit>("%ExternalConflictEditorText");
        _externalConflictDiskText = GetNode<TextEdit>("%ExternalConflictDiskText");
        _externalConflictDiffWindow.CloseRequested += _externalConflictDiffWindow.Hide;
        // Not one-shot, so once started it fires every second.
        _externalConflictWatcher = new Timer { WaitTime = 1.0 };
        _externalConflictWatcher.Timeout += ScanExternalChangesFromWatcher;
        AddChild(_externalConflictWatcher);
        _scriptTabBar.TabChanged += index => SwitchToTab((int)index);
        _codeEdit.TextChanged += MarkCurrentTabEdited;
        InitializeIdeFeatures();
        InitializeModProjectFeatures();
        // The signal fires only on change, so the call below applies the visibility the editor
        // starts with.
        VisibilityChanged += () => SetWorkspaceActive(IsVisibleInTree());
        SetWorkspaceActive(IsVisibleInTree());
    }

    private void SetWorkspaceActive(bool active)
    {
        _workspaceActive = active;
        SetExternalConflictWatcherActive(active);
        if (active)
            ResumeIdeBackgroundWork();
        else
            SuspendIdeBackgroundWork();
    }

    public override void _Input(InputEvent @event)
    {
        // Only first presses count, not echo repeats, and only while the code edit has focus. The
        // || tries IDE shortcuts first and skips project shortcuts once one handles the key. A
        // handled key stops propagating.
        if (_workspaceActive && @event is InputEventKey { Pressed: true, Echo: false } key && _codeEdit.HasFocus() && (HandleIdeShortcut(key) || HandleProjectShortcut(key)))
            GetViewport().SetInputAsHandled();
    }

    private void MarkCurrentTabEdited()
    {
        // Already-dirty tabs return early, so the tab list is rebuilt only on the first edit after
        // a clean state. _loadingTab skips the TextChanged that LoadTabData's text assignment
        // raises.
        if (_loadingTab || !TryGetCurrentTab(out var tab) || tab.HasUnsavedChanges)
            return;
        tab.HasUnsavedChanges = true;
        UpdateScriptList();
    }

    private bool TryGetCurrentTab(out ScriptTabInfo tab) => _openTabs.TryGetValue(_currentTabKey, out tab);

    private bool HasFileOpen() => TryGetCurrentTab(out _);

    /// <summary>Godot paths (res://, user://) are globalized; others are taken as file paths.</summary>
    private static string ResolveAbsoluteScriptPath(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal) || path.StartsWith("user://", StringComparison.Ordinal)
            ? ProjectSettings.GlobalizePath(path)
            : Path.GetFullPath(path);

    /// <summary>
    /// Hashes the decoded text, so a byte-order mark the reader strips does not change the hash;
    /// null hashes like an empty string.
    /// </summary>
    private static string ComputeScriptContentHash(string text) =>
        Convert.ToHexString(SHA256.HashData(ScriptUtf8.GetBytes(text ?? ""))).ToLowerInvariant();

    /// <summary>
    /// Example: " scripts\Foo " becomes "scripts/Foo.cs"; "a.txt" keeps its extension; an empty
    /// result stays empty.
    /// </summary>
    private static string NormalizeNewCSharpPath(string path)
    {
        path = (path ?? "").Trim().Replace('\\', '/');
        return path.Length > 0 && Path.GetExtension(path).Length == 0 ? path + ".cs" : path;
    }

    /// <summary>
    /// Example: "Foo.CS" passes since the extension compares ignoring case; ".cs" fails because its
    /// name part is empty.
    /// </summary>
    private static bool IsSupportedScriptPath(string path) =>
        !string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(path)) && string.Equals(Path.GetExtension(path), ".cs", StringComparison.OrdinalIgnoreCase);

    /// <summary>A path with no file yet reads as a snapshot with Exists false; only a failed read returns false.</summary>
    private static bool TryReadDiskSnapshot(string path, out ScriptDiskSnapshot snapshot, out string error)
    {
        // Both outs are set before the try so every return leaves them defined. A missing file
        // returns true with this default, whose hash and text are null.
        snapshot = default;
        error = "";
        try
        {
            string absolutePath = ResolveAbsoluteScriptPath(path);
            if (!File.Exists(absolutePath))
                return true;
            byte[] bytes = File.ReadAllBytes(absolutePath);
            // A byte-order mark, if present, picks the encoding; otherwise ScriptUtf8 decodes.
            using var reader = new StreamReader(new MemoryStream(bytes), ScriptUtf8, true);
            string text = reader.ReadToEnd();
            snapshot = new ScriptDiskSnapshot(true, bytes.LongLength, ComputeScriptContentHash(text), text, Godot.FileAccess.GetModifiedTime(path));
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Describes what was just written without rereading the file; the length counts the encoded
    /// text.
    /// </summary>
    private static ScriptDiskSnapshot BuildSavedSnapshot(string path, string text) =>
        new(true, ScriptUtf8.GetByteCount(text ?? ""), ComputeScriptContentHash(text), text ?? "", Godot.FileAccess.GetModifiedTime(path));

    private static ScriptDiskSnapshot BaselineOf(ScriptTabInfo tab) =>
        new(tab.DiskExists, tab.DiskByteLength, tab.DiskContentHash, "", tab.ModifiedTime);

    /// <summary>
    /// Leaves the tab's text and dirty flag alone. A null hash becomes empty so later comparisons
    /// stay string to string.
    /// </summary>
    private static void ApplyDiskBaseline(ScriptTabInfo tab, ScriptDiskSnapshot disk)
    {
        tab.DiskExists = disk.Exists;
        tab.DiskByteLength = disk.ByteLength;
        tab.DiskContentHash = disk.ContentHash ?? "";
        tab.ModifiedTime = disk.ModifiedTime;
    }

    private static void ClearExternalConflict(ScriptTabInfo tab)
    {
        tab.HasExternalConflict = false;
        tab.ConflictDiskExists = false;
        tab.ConflictDiskByteLength = 0;
        tab.ConflictDiskText = "";
        tab.ConflictDiskContentHash = "";
        tab.ConflictModifiedTime = 0;
    }

    /// <summary>The tab takes the disk text as its clean state.</summary>
    private static void ApplyDiskSnapshotToTab(ScriptTabInfo tab, ScriptDiskSnapshot disk)
    {
        tab.Text = disk.Text ?? "";
        tab.HasUnsavedChanges = false;
        ApplyDiskBaseline(tab, disk);
        ClearExternalConflict(tab);
    }

    /// <summary>
    /// A disk change under a clean tab reloads it; under unsaved edits it becomes a conflict that
    /// the player resolves by reloading, overwriting or looking at the diff.
    /// </summary>
    private void RefreshTabExternalState(ScriptTabInfo tab, bool isCurrent)
    {
        // A failed read changes nothing, and the next scan tries again.
        if (!TryReadDiskSnapshot(tab.FilePath, out var disk, out _))
            return;
        // Matches when both sides lack the file, or both have it with equal hashes. Example: a
        // file deleted under a tab whose baseline says it exists does not match.
        bool matchesBaseline = disk.Exists == tab.DiskExists && (!disk.Exists || disk.ContentHash == tab.DiskContentHash);
        // A changed file whose text now equals the tab's is adopted as the new baseline, clearing
        // any conflict.
        if (matchesBaseline || (disk.Exists && disk.Text == tab.Text))
        {
            ApplyDiskBaseline(tab, disk);
            if (tab.HasExternalConflict)
            {
                ClearExternalConflict(tab);
                UpdateScriptList();
            }
            return;
        }
        // A clean tab whose file still exists reloads silently; a deleted file falls through to
        // the conflict path even when the tab is clean.
        if (!tab.HasUnsavedChanges && disk.Exists)
        {
            ApplyDiskSnapshotToTab(tab, disk);
            // Other tabs keep the new text and show it when switched to. Tabs opened by OpenFileAt
            // are keyed by their FilePath, so it serves as the key here.
            if (isCurrent)
                LoadTabData(tab.FilePath);
            return;
        }
        // The toast and list update come only when the conflict is new, or when the disk moved to
        // other content or existence since it was recorded. The fields below update on every scan.
        bool isNew = !tab.HasExternalConflict || tab.ConflictDiskContentHash != (disk.ContentHash ?? "") || tab.ConflictDiskExists != disk.Exists;
        tab.HasExternalConflict = true;
        tab.ConflictDiskExists = disk.Exists;
        tab.ConflictDiskByteLength = disk.ByteLength;
        tab.ConflictDiskText = disk.Text ?? "";
        tab.ConflictDiskContentHash = disk.ContentHash ?? "";
        tab.ConflictModifiedTime = disk.ModifiedTime;
        if (isNew)
        {
            UpdateScriptList();
            XWEditorInterface.Instance?.ShowToast($"{tab.FilePath.GetFile()} 已在外部修改：可重新载入、覆盖或查看差异。", 1);
        }
    }

    /// <summary>forceConflict overwrites whatever the disk holds now instead of requiring the baseline.</summary>
    private ScriptSaveStatus SaveTabWithResult(string key, bool forceConflict)
    {
        LastSaveError = "";
        // Unknown keys and blueprint-generated tabs are refused without touching the disk.
        if (!_openTabs.TryGetValue(key, out var tab) || tab.IsBlueprintGenerated)
            return LastSaveStatus = ScriptSaveStatus.ReadOnly;
        // A normal save expects the disk to match the tab's baseline; forceConflict reads the disk
        // now and expects that state instead.
        var expected = BaselineOf(tab);
        if (forceConflict && !TryReadDiskSnapshot(tab.FilePath, out expected, out string readError))
        {
            LastSaveError = readError;
            return LastSaveStatus = ScriptSaveStatus.WriteFailed;
        }
        if (!TryAtomicWriteScript(tab.FilePath, tab.Text, expected, out string error, out var failureKind))
        {
            LastSaveError = error;
            // Rereads so the tab records the disk state that blocked the save, and the list shows
            // the conflict.
            if (failureKind == AtomicWriteFailureKind.Conflict)
                RefreshTabExternalState(tab, key == _currentTabKey);
            XWEditorInterface.Instance?.ShowToast("保存失败：" + error, 2);
            return LastSaveStatus = failureKind switch
            {
                AtomicWriteFailureKind.ReadOnly => ScriptSaveStatus.ReadOnly,
                AtomicWriteFailureKind.Conflict => ScriptSaveStatus.Conflict,
                _ => ScriptSaveStatus.WriteFailed
            };
        }
        tab.HasUnsavedChanges = false;
        // The new baseline comes from the saved text rather than a reread.
        ApplyDiskBaseline(tab, BuildSavedSnapshot(tab.FilePath, tab.Text));
        ClearExternalConflict(tab);
        AtomicSaveCount++;
        // The code model and the blueprint registry are told only after the write succeeded.
        XWCSharpCodeModel.RequestSourceUpdate(tab.FilePath, tab.Text);
        XWBPCSharpMemberRegistry.Instance.NotifyScriptSaved(tab.FilePath);
        UpdateScriptList();
        return LastSaveStatus = ScriptSaveStatus.Saved;
    }

    /// <summary>Copies the code edit's text, caret, scroll and breakpoints into the current tab.</summary>
    private void SaveCurrentTabState()
    {
        if (!TryGetCurrentTab(out var tab) || !GodotObject.IsInstanceValid(_codeEdit))
            return;
        // Only a differing text marks the tab dirty; caret, scroll and breakpoints are always
        // copied.
        if (_codeEdit.Text != tab.Text)
        {
            tab.Text = _codeEdit.Text;
            tab.HasUnsavedChanges = true;
        }
        tab.CursorLine = _codeEdit.GetCaretLine();
        tab.CursorColumn = _codeEdit.GetCaretColumn();
        tab.ScrollVertical = (int)_codeEdit.ScrollVertical;
        tab.Breakpoints = _codeEdit.GetBreakpointedLines();
    }

    /// <summary>Makes key the current tab and shows it in the code edit.</summary>
    private void LoadTabData(string key)
    {
        if (!_openTabs.TryGetValue(key, out var tab))
            return;
        _currentTabKey = key;
        // The finally clears the flag even if applying the tab throws, so later typing still marks
        // tabs edited.
        _loadingTab = true;
        try
        {
            if (_codeEdit.Text != tab.Text)
                _codeEdit.Text = tab.Text;
            _codeEdit.Editable = !tab.IsBlueprintGenerated;
            _codeEdit.ClearBreakpointedLines();
            foreach (int line in tab.Breakpoints)
                if (line < _codeEdit.GetLineCount())
                    _codeEdit.SetLineAsBreakpoint(line, true);
            _codeEdit.SetCaretLine(Math.Min(tab.CursorLine, _codeEdit.GetLineCount() - 1));
            _codeEdit.SetCaretColumn(tab.CursorColumn);
            _codeEdit.ScrollVertical = tab.ScrollVertical;
        }
        finally
        {
            _loadingTab = false;
        }
        RestartSearchAndCheck();
    }

    /// <summary>
    /// One tab per open script in _tabKeys order; * marks unsaved edits, ! an external conflict.
    /// The tab bar's signals are blocked meanwhile: adding the first tab would select it.
    /// </summary>
    private void UpdateScriptList()
    {
        _scriptTabBar.SetBlockSignals(true);
        _scriptTabBar.ClearTabs();
        foreach (var key in _tabKeys)
        {
            var tab = _openTabs[key];
            _scriptTabBar.AddTab(tab.FilePath.GetFile() + (tab.HasUnsavedChanges ? "*" : "") + (tab.HasExternalConflict ? " !" : ""));
        }
        int index = _tabKeys.IndexOf(_currentTabKey);
        if (index >= 0)
            _scriptTabBar.CurrentTab = index;
        _scriptTabBar.SetBlockSignals(false);
        UpdateProjectFileList();
    }

    private void SwitchToTab(int index)
    {
        if (index < 0 || index >= _tabKeys.Count || _tabKeys[index] == _currentTabKey)
            return;
        SaveCurrentTabState();
        LoadTabData(_tabKeys[index]);
        UpdateDebugControls();
    }

    /// <summary>Opens path (or the tab already showing that file) with the caret at the zero-based line and column.</summary>
    private void OpenFileAt(string path, int line, int column)
    {
        string absolutePath = ResolveAbsoluteScriptPath(path);
        string key = _tabKeys.Find(candidate => string.Equals(ResolveAbsoluteScriptPath(candidate), absolutePath, StringComparison.OrdinalIgnoreCase));
        if (key == null)
        {
            // A missing file gives an empty error, so the toast shows the path instead.
            if (!TryReadDiskSnapshot(path, out var disk, out string error) || !disk.Exists)
            {
                XWEditorInterface.Instance?.ShowToast("无法打开脚本：" + (error.Length > 0 ? error : path), 2);
                return;
            }
            var tab = new ScriptTabInfo { FilePath = path, FileExtension = path.GetExtension() };
            ApplyDiskSnapshotToTab(tab, disk);
            tab.GeneratedLinkState = XWBlueprintGeneratedCSharpPolicy.Classify(disk.Text, out tab.BlueprintSourcePath);
            _openTabs[key = path] = tab;
            _tabKeys.Add(key);
        }
        // State is saved before the caret is overwritten. When key is already current, saving
        // afterwards would copy the old caret back over the new line and column.
        SaveCurrentTabState();
        _openTabs[key].CursorLine = line;
        _openTabs[key].CursorColumn = column;
        LoadTabData(key);
        _codeEdit.CenterViewportToCaret();
        _codeEdit.GrabFocus();
        UpdateScriptList();
        UpdateDebugControls();
    }

    /// <summary>root-relative with forward slashes, or the path itself when it lies outside root.</summary>
    private static string SafeRelativePath(string root, string path)
    {
        try
        {
            string relative = Path.GetRelativePath(root, path);
            // Example: with root /mods/a, the path /mods/a/src/X.cs gives src/X.cs, but
            // /mods/b/Y.cs gives ../b/Y.cs, so that path is returned unchanged. A rooted result
            // means another drive.
            return relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) ? path : relative.Replace('\\', '/');
        }
        catch (ArgumentException)
        {
            // Empty or invalid paths make GetRelativePath throw, and the path comes back as is.
            return path;
        }
    }
}
