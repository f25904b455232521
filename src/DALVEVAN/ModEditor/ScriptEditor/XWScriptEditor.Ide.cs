/*
 * Runs language-service requests for the current tab while keeping late results off changed text.
 * Each request captures a stamp (project root, absolute path, tab, source, character offset,
 * caret, generation) and an overlay of the other tabs' unsaved texts. Results are dropped once
 * their stamp no longer matches the editor, and the generation rises after ApplyProjectEdits
 * writes files. A rename takes its stamp when the dialog opens, runs through a debounced preview
 * into ApplyProjectEdits, which checks every file before writing any, and its edit list then moves
 * between the undo and redo stacks. Format and quick fixes replace the whole buffer as one
 * undoable edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DALVEVAN.ModEditor.Core;
using Godot;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// The IDE commands: symbol requests and their freshness, hover, rename with preview and
/// project rename undo/redo, format, quick fix and the debug run.
/// </summary>
public partial class XWScriptEditor
{
    internal enum IdeRequestKind { Definition, References, HoverSignature, Rename }

    /// <summary>What a request was made from; a result counts only while these still hold.</summary>
    private sealed record IdeRequestStamp(string ProjectRoot, string FilePath, string TabKey, string Source, int Offset, int Generation, int CaretLine, int CaretColumn);

    /// <summary>default means the request went stale and the caller does nothing.</summary>
    private readonly record struct IdeSymbolQueryResult(bool IsCurrent, IdeRequestStamp Stamp, XWCSharpIdeService.SymbolInfoResult Info);

    /// <summary>
    /// Raised after project edits are written; any stamp carrying an older value is stale.
    /// </summary>
    private int _ideGeneration;
    /// <summary>
    /// Captured when the rename dialog opens and reused by every preview, so previews work on the
    /// text as it was then.
    /// </summary>
    private IdeRequestStamp _renameStamp;
    private IReadOnlyDictionary<string, string> _renameOverlay;
    private IReadOnlyList<XWCSharpIdeService.QuickFix> _pendingQuickFixes = Array.Empty<XWCSharpIdeService.QuickFix>();
    /// <summary>
    /// -1 matches no generation the counter starts from, so no fix applies before a menu is shown.
    /// </summary>
    private int _quickFixGeneration = -1;
    /// <summary>
    /// Each entry is one rename's file edits; undo applies them in reverse. An entry moves between
    /// the stacks only after a successful write.
    /// </summary>
    private readonly Stack<IReadOnlyList<XWCSharpIdeService.FileEdit>> _renameUndo = new();
    private readonly Stack<IReadOnlyList<XWCSharpIdeService.FileEdit>> _renameRedo = new();

    private void InvalidateIdeRequests() => _ideGeneration++;

    /// <summary>The nearest folder above the script holding the mod's manifest.json, else the script's folder.</summary>
    private string ProjectRootFor(string absolutePath)
    {
        if (!string.IsNullOrWhiteSpace(_activeProjectRoot))
            return ResolveAbsoluteScriptPath(_activeProjectRoot);
        // Example: for /mods/a/src/X.cs it checks /mods/a/src, /mods/a, /mods and / in turn,
        // stopping at the first that holds manifest.json.
        for (var directory = Path.GetDirectoryName(absolutePath); directory != null; directory = Path.GetDirectoryName(directory))
            if (File.Exists(Path.Combine(directory, "manifest.json")))
                return directory;
        return Path.GetDirectoryName(absolutePath) ?? "";
    }

    /// <summary>
    /// Captures the current tab at the caret, or at line/column when given. The overlay holds the
    /// unsaved texts of the other tabs, so the language service sees what the player sees.
    /// </summary>
    private bool TryCaptureIdeRequest(out IdeRequestStamp stamp, out IReadOnlyDictionary<string, string> overlay, int line = -1, int column = -1)
    {
        stamp = null;
        overlay = null;
        if (!TryGetCurrentTab(out var tab))
            return false;
        // Read from the code edit rather than tab.Text, so keystrokes not yet copied into the tab
        // are included.
        string source = _codeEdit.Text;
        int caretLine = _codeEdit.GetCaretLine(), caretColumn = _codeEdit.GetCaretColumn();
        if (line < 0)
            (line, column) = (caretLine, caretColumn);
        var lines = source.Split('\n');
        line = Math.Clamp(line, 0, lines.Length - 1);
        int offset = lines.Take(line).Sum(text => text.Length + 1) + Math.Clamp(column, 0, lines[line].Length);
        string absolutePath = ResolveAbsoluteScriptPath(tab.FilePath);
        // The caret is stored even when hover coordinates were given, so IsIdeRequestCurrent still
        // compares against the caret.
        stamp = new IdeRequestStamp(ProjectRootFor(absolutePath), absolutePath, _currentTabKey, source, offset, _ideGeneration, caretLine, caretColumn);
        // Excludes the current tab, whose text is the source, and clean tabs, whose text is what
        // was last read or saved.
        overlay = _openTabs.Values.Where(other => other != tab && other.HasUnsavedChanges)
            .ToDictionary(other => ResolveAbsoluteScriptPath(other.FilePath), other => other.Text);
        return true;
    }

    /// <summary>
    /// A result counts only if the generation is unchanged, the same tab is shown and the caret has
    /// not moved.
    /// </summary>
    private bool IsIdeRequestCurrent(IdeRequestStamp stamp) =>
        stamp.Generation == _ideGeneration && stamp.TabKey == _currentTabKey && HasFileOpen()
        && stamp.CaretLine == _codeEdit.GetCaretLine() && stamp.CaretColumn == _codeEdit.GetCaretColumn();

    /// <summary>
    /// With no probe hook set, the gate is already open.
    /// </summary>
    private Task WaitForIdeResultGateForProbeAsync(IdeRequestKind kind, string filePath) =>
        IdeResultGateForProbeAsync?.Invoke(kind, filePath) ?? Task.CompletedTask;

    /// <summary>Shows the symbol under the mouse, unless the mouse moved or the text changed meanwhile.</summary>
    private async Task RequestHoverAsync(int generation)
    {
        if (generation != _hoverGeneration || !TryCaptureIdeRequest(out var stamp, out var overlay, _hoverLine, _hoverColumn))
            return;
        XWCSharpIdeService.SymbolInfoResult info;
        try
        {
            info = await XWCSharpIdeService.GetSymbolInfoAsync(stamp.ProjectRoot, stamp.FilePath, stamp.Source, stamp.Offset, overlay);
        }
        catch (Exception)
        {
            return;
        }
        // Checked again after the await: the mouse may have moved, project edits landed or the
        // editor been hidden.
        if (info == null || generation != _hoverGeneration || stamp.Generation != _ideGeneration || !_workspaceActive)
            return;
        LastSymbolInfo = info;
        _symbolInfoLabel.Text = $"[b]{info.Display}[/b]" + (info.Documentation.Length > 0 ? "\n" + info.Documentation : "");
        // Placed 12 px right and 16 px down from the hover point, 420 px wide.
        _symbolInfoPopup.Popup(new Rect2I((Vector2I)(_codeEdit.GetScreenPosition() + _hoverLocalPosition + new Vector2(12f, 16f)), new Vector2I(420, 0)));
    }

    private async Task<bool> ShowRenameDialogAtCaretAsync()
    {
        // A stale query ends quietly, without the toast below.
        var result = await QuerySymbolAtCaretAsync(false, IdeRequestKind.Rename);
        if (!result.IsCurrent)
            return false;
        if (result.Info?.Definition == null || !TryGetCurrentTab(out var tab) || tab.IsBlueprintGenerated)
        {
            XWEditorInterface.Instance?.ShowToast("光标处没有可重命名的 Mod 源码符号");
            return false;
        }
        // Recaptured at the caret so the previews and the applied rename share this stamp.
        TryCaptureIdeRequest(out _renameStamp, out _renameOverlay);
        // Clearing the pending preview keeps one from an earlier dialog from being applied.
        _pendingRename = null;
        _pendingRenameText = "";
        _renameInput.Text = result.Info.Name;
        _renamePreviewLabel.Text = "";
        _renameDialog.PopupCentered();
        _renameInput.SelectAll();
        _renameInput.GrabFocus();
        RequestRenamePreview();
        return true;
    }

    private void RequestRenamePreview()
    {
        // Restarting on every call means the preview runs once typing pauses for the timer's wait
        // time.
        _renamePreviewTimer.Stop();
        _renamePreviewTimer.Start();
    }

    private void RunDebouncedRenamePreview() => _ = UpdateRenamePreviewAsync();

    private async Task<XWCSharpIdeService.RenamePreview> UpdateRenamePreviewAsync()
    {
        // Stamp and name are copied before the await so the check after it can see a newer
        // keystroke or rename.
        var stamp = _renameStamp;
        string newName = _renameInput.Text.Trim();
        if (stamp == null)
            return null;
        XWCSharpIdeService.RenamePreview preview = null;
        try
        {
            preview = await XWCSharpIdeService.PreviewRenameAsync(stamp.ProjectRoot, stamp.FilePath, stamp.Source, stamp.Offset, newName, _renameOverlay);
        }
        catch (Exception exception)
        {
            _renamePreviewLabel.Text = exception.GetBaseException().Message;
            return null;
        }
        // A newer keystroke or another rename made this preview stale.
        if (stamp != _renameStamp || newName != _renameInput.Text.Trim())
            return null;
        _pendingRename = preview;
        _pendingRenameText = newName;
        // OK stays disabled for an invalid name or a rename that edits no file.
        _renameDialog.GetOkButton().Disabled = preview == null || preview.Edits.Count == 0;
        _renamePreviewLabel.Text = preview == null
            ? "名称无效或符号不可重命名"
            : $"{preview.OldName} → {preview.NewName}：{preview.Locations.Count} 处，{preview.Edits.Count} 个文件\n"
              + string.Join("\n", preview.Locations.Select(location => $"{SafeRelativePath(stamp.ProjectRoot, location.FilePath)}:{location.Line + 1}  {location.Preview}"));
        return preview;
    }

    private async Task<bool> ApplyPendingRenameAsync()
    {
        // The pending preview is reused only if it was computed for the name now in the box;
        // otherwise a fresh one is awaited.
        var preview = _pendingRename != null && _pendingRenameText == _renameInput.Text.Trim()
            ? _pendingRename
            : await UpdateRenamePreviewAsync();
        // A generation change since the dialog opened makes the rename stale.
        if (preview == null || preview.Edits.Count == 0 || _renameStamp == null || _renameStamp.Generation != _ideGeneration)
        {
            XWEditorInterface.Instance?.ShowToast("重命名已过期，请重新打开重命名。", 1);
            return false;
        }
        // Cleared before writing, so a second confirmation cannot apply the same rename again,
        // even when the write fails.
        _renameStamp = null;
        _pendingRename = null;
        if (!ApplyProjectEdits(preview.Edits, false))
            return false;
        _renameUndo.Push(preview.Edits);
        // Redo entries expect the text from before this rename, so they are dropped.
        _renameRedo.Clear();
        UpdateRenameHistoryButtons();
        return true;
    }

    private Task<bool> UndoLastProjectRenameAsync() => Task.FromResult(StepRenameHistory(_renameUndo, _renameRedo, true));

    private Task<bool> RedoLastProjectRenameAsync() => Task.FromResult(StepRenameHistory(_renameRedo, _renameUndo, false));

    private bool StepRenameHistory(Stack<IReadOnlyList<XWCSharpIdeService.FileEdit>> from, Stack<IReadOnlyList<XWCSharpIdeService.FileEdit>> to, bool undo)
    {
        // Peek before Pop keeps a failed entry on its stack.
        if (from.Count == 0 || !ApplyProjectEdits(from.Peek(), undo))
            return false;
        to.Push(from.Pop());
        UpdateRenameHistoryButtons();
        XWEditorInterface.Instance?.ShowToast(undo ? "已撤销项目重命名" : "已重做项目重命名");
        return true;
    }

    private void UpdateRenameHistoryButtons()
    {
        if (_renameUndoButton != null) _renameUndoButton.Disabled = _renameUndo.Count == 0;
        if (_renameRedoButton != null) _renameRedoButton.Disabled = _renameRedo.Count == 0;
    }

    /// <summary>
    /// Writes every file of a rename (or its reverse). Each file must still hold the text the
    /// rename started from, in its tab or on disk; otherwise nothing is written.
    /// </summary>
    private bool ApplyProjectEdits(IReadOnlyList<XWCSharpIdeService.FileEdit> edits, bool reverse)
    {
        // Copies the code edit into the current tab first, since that tab's Text is what its file
        // is checked against.
        SaveCurrentTabState();
        var plan = new List<(XWCSharpIdeService.FileEdit Edit, string Key, ScriptDiskSnapshot Disk)>();
        foreach (var edit in edits)
        {
            // Example: after renaming Foo to Bar, undo expects each file to hold the Bar text and
            // writes the Foo text back; redo expects Foo and writes Bar.
            string expected = reverse ? edit.NewText : edit.OldText;
            string key = _tabKeys.Find(candidate => string.Equals(ResolveAbsoluteScriptPath(candidate), Path.GetFullPath(edit.FilePath), StringComparison.OrdinalIgnoreCase));
            // An open tab's text is compared, not its file. Either a differing text or a failed
            // read stops the whole rename before anything is written.
            if (!TryReadDiskSnapshot(key ?? edit.FilePath, out var disk, out string error)
                || (key != null ? _openTabs[key].Text : disk.Text) != expected)
            {
                XWEditorInterface.Instance?.ShowToast($"{Path.GetFileName(edit.FilePath)} 已改变，重命名未执行。{error}", 2);
                return false;
            }
            // The snapshot read here becomes the expected disk state for the write.
            plan.Add((edit, key, disk));
        }
        foreach (var (edit, key, disk) in plan)
        {
            string text = reverse ? edit.OldText : edit.NewText;
            if (!TryAtomicWriteScript(key ?? edit.FilePath, text, disk, out string error, out _))
            {
                XWEditorInterface.Instance?.ShowToast($"写入 {Path.GetFileName(edit.FilePath)} 失败：{error}", 2);
                return false;
            }
            XWCSharpCodeModel.RequestSourceUpdate(key ?? edit.FilePath, text);
            if (key == null)
                continue;
            // Written tabs become clean with the new text, and the current one is pushed back into
            // the code edit.
            ApplyDiskSnapshotToTab(_openTabs[key], BuildSavedSnapshot(key, text));
            if (key == _currentTabKey)
                LoadTabData(key);
        }
        // Texts changed, so results of requests made before this are dropped.
        InvalidateIdeRequests();
        UpdateScriptList();
        return true;
    }

    /// <summary>Formats the selection, or the whole script without one, as one undoable edit.</summary>
    private void FormatDocumentOrSelection()
    {
        if (!TryGetCurrentTab(out var tab) || tab.IsBlueprintGenerated)
            return;
        string source = _codeEdit.Text;
        int start = 0, length = -1;
        if (_codeEdit.HasSelection())
        {
            var lines = source.Split('\n');
            int Offset(int line, int column) => lines.Take(line).Sum(text => text.Length + 1) + column;
            start = Offset(_codeEdit.GetSelectionFromLine(), _codeEdit.GetSelectionFromColumn());
            length = Offset(_codeEdit.GetSelectionToLine(), _codeEdit.GetSelectionToColumn()) - start;
        }
        string formatted = XWCSharpIdeService.Format(source, start, length);
        // No change means no edit, so no empty undo step.
        if (formatted == source)
            return;
        ReplaceAllText(formatted);
    }

    private void ReplaceAllText(string text)
    {
        int line = _codeEdit.GetCaretLine(), column = _codeEdit.GetCaretColumn();
        // Select-all plus insert inside one complex operation makes a single undo step.
        _codeEdit.BeginComplexOperation();
        _codeEdit.SelectAll();
        _codeEdit.InsertTextAtCaret(text);
        _codeEdit.EndComplexOperation();
        // The caret goes back to its old line, clamped to the new last line.
        _codeEdit.SetCaretLine(Math.Min(line, _codeEdit.GetLineCount() - 1));
        _codeEdit.SetCaretColumn(column);
    }

    private void ShowQuickFixMenu() => _ = ShowQuickFixMenuAsync();

    private async Task ShowQuickFixMenuAsync()
    {
        if (!TryCaptureIdeRequest(out var stamp, out var overlay))
            return;
        // Fixes are asked for the whole caret line, not the column.
        var fixes = await XWCSharpIdeService.GetQuickFixesAsync(stamp.ProjectRoot, stamp.FilePath, stamp.Source, stamp.CaretLine, overlay);
        // Dropped if the caret moved, the tab changed or the generation rose meanwhile.
        if (!IsIdeRequestCurrent(stamp))
            return;
        if (fixes.Count == 0)
        {
            XWEditorInterface.Instance?.ShowToast("当前行没有可用的快速修复");
            return;
        }
        _pendingQuickFixes = fixes;
        _quickFixGeneration = stamp.Generation;
        _quickFixPopup.Clear();
        for (int i = 0; i < fixes.Count; i++)
            _quickFixPopup.AddItem(fixes[i].Title, i);
        _quickFixPopup.Popup(new Rect2I((Vector2I)(_codeEdit.GetScreenPosition() + _codeEdit.GetCaretDrawPos()), Vector2I.Zero));
    }

    /// <summary>The popup's focused item is the chosen fix; a fix computed for older text is dropped.</summary>
    private void ApplyPendingQuickFix()
    {
        int index = _quickFixPopup.GetFocusedItem();
        if (_quickFixGeneration != _ideGeneration || index < 0 || index >= _pendingQuickFixes.Count)
            return;
        // The fix carries a whole new source; the list is emptied so this menu cannot apply again.
        ReplaceAllText(_pendingQuickFixes[index].NewSource);
        _pendingQuickFixes = Array.Empty<XWCSharpIdeService.QuickFix>();
    }

    /// <summary>Shows breakpoints and the executing line in the code edit's gutter.</summary>
    private void InitializeDebugWorkbench()
    {
        _codeEdit.GuttersDrawBreakpointsGutter = true;
        _codeEdit.GuttersDrawExecutingLines = true;
    }

    private async Task<bool> StartDebugSessionAsync()
    {
        SaveCurrentTabState();
        if (!TryCaptureIdeRequest(out var stamp, out var overlay))
            return false;
        // Disabled while the run starts; UpdateDebugControls sets it again from the session state.
        _debugStartButton.Disabled = true;
        LastDebugStartResult = await _debugSession.StartAsync(stamp.ProjectRoot, stamp.FilePath, stamp.Source, overlay);
        XWEditorInterface.Instance?.ShowToast(LastDebugStartResult.Message, LastDebugStartResult.Success ? 0 : 2);
        UpdateDebugControls();
        return LastDebugStartResult.Success;
    }

    private async Task StopDebugSessionAsync()
    {
        await _debugSession.StopAsync();
        UpdateDebugControls();
    }

    private void UpdateDebugControls()
    {
        if (_debugStartButton == null)
            return;
        _debugStartButton.Disabled = IsDebugSessionRunning || !HasFileOpen();
        _debugStopButton.Disabled = !IsDebugSessionRunning;
        _debugStatusLabel.Text = IsDebugSessionRunning ? "运行中" : LastDebugStartResult?.Message ?? "未运行";
    }
}
