/*
 * Saves C# script tabs to disk and keeps them consistent with outside edits, then hooks the
 * editor's IDE toolbar, shortcuts and hover into asynchronous symbol queries. Saving writes a temp
 * file beside the target, checks again that the target still matches the tab's disk snapshot, and
 * only then moves or replaces the file. A timer-driven watcher and a probe scan refresh conflict
 * state for open tabs that are not blueprint-generated. Conflicts are resolved by reloading,
 * force-saving or viewing a diff. IDE queries carry a request stamp, and results are dropped once
 * text or tab changes make that stamp stale.
 */
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.Text;
using DALVEVAN.ModEditor.Core;
using DALVEVAN.ModEditor.Registry.BP;
using Timer = Godot.Timer;
namespace DALVEVAN.ModEditor.ScriptEditor
{
    public partial class XWScriptEditor : PanelContainer
    {
        
        #region 变量
        
        private TabBar      _scriptTabBar;
        private XWCodeEdit  _codeEdit;
        /// <summary>
        /// Gates the watcher: ScanExternalChangesFromWatcher does nothing while this is false.
        /// </summary>
        private bool        _workspaceActive;
        private Window      _externalConflictDiffWindow;
        private TextEdit    _externalConflictEditorText;
        private TextEdit    _externalConflictDiskText;
        /// <summary>
        /// Polling timer for outside changes; SetExternalConflictWatcherActive switches it between
        /// running with Inherit process mode and stopped with Disabled.
        /// </summary>
        private Timer       _externalConflictWatcher;
        /// <summary>
        /// Re-entrancy guard, set only for the duration of one watcher scan.
        /// </summary>
        private bool        _externalConflictWatcherScanning;

        // IDE 工具栏与符号浮层。
        private Button _definitionButton;
        private Button _referencesButton;
        private Button _renameButton;
        private Button _renameUndoButton;
        private Button _renameRedoButton;
        private Button _formatButton;
        private Button _quickFixButton;
        private Button _debugStartButton;
        private Button _debugStopButton;
        private Label _debugStatusLabel;
        private Window _referencesWindow;
        private Label _referencesHeader;
        private ItemList _referencesList;
        private ConfirmationDialog _renameDialog;
        private LineEdit _renameInput;
        private RichTextLabel _renamePreviewLabel;
        private PopupPanel _symbolInfoPopup;
        private RichTextLabel _symbolInfoLabel;
        private PopupMenu _quickFixPopup;
        private Timer _hoverTimer;
        private Timer _renamePreviewTimer;
        private XWScriptDebugHost _debugHost;
        private Node _debugPreviewRoot;
        private XWScriptDebugSession _debugSession;

        /// <summary>
        /// Rename preview waiting for the rename dialog to be confirmed; exposed read-only as
        /// LastRenamePreview.
        /// </summary>
        private XWCSharpIdeService.RenamePreview _pendingRename;
        internal XWCSharpIdeService.SymbolInfoResult LastSymbolInfo { get; private set; }
        internal XWCSharpIdeService.RenamePreview LastRenamePreview => _pendingRename;
        internal Func<IdeRequestKind, string, Task> IdeResultGateForProbeAsync { get; set; }
        public XWScriptDebugSession.StartResult LastDebugStartResult { get; private set; }
        /// <summary>
        /// These debug properties fall back to neutral values when no session exists; note that
        /// DebugEntryTaskCompleted falls back to true rather than false.
        /// </summary>
        public bool IsDebugSessionRunning => _debugSession?.IsRunning ?? false;
        public bool HasLiveDebugSession => _debugSession?.HasLiveSession ?? false;
        public bool DebugEntryInvoked => _debugSession?.EntryPointInvoked ?? false;
        public int DebugLoadedAssemblyCount => _debugSession?.LoadedAssemblyCount ?? 0;
        public bool DebugEntryTaskCompleted => _debugSession?.EntryTaskCompleted ?? true;
        public bool DebugLoadContextAlive => _debugSession?.LastLoadContextWeakReference?.IsAlive ?? false;
        /// <summary>
        /// Reports 0 when the preview root has been freed, so callers never touch a dead node.
        /// </summary>
        public int DebugPreviewChildCount =>
            GodotObject.IsInstanceValid(_debugPreviewRoot) ? _debugPreviewRoot.GetChildCount() : 0;
        public int DebugMainThreadId => _debugHost?.MainThreadId ?? 0;
        /// <summary>
        /// True while either debounce timer is still counting down.
        /// </summary>
        private bool HasPendingIdeBackgroundWork => _hoverTimer?.IsStopped() == false ||
                                                    _renamePreviewTimer?.IsStopped() == false;
        /// <summary>
        /// Pointer position, clamped line and column recorded on the last mouse motion over the
        /// code editor.
        /// </summary>
        private Vector2 _hoverLocalPosition;
        private int _hoverLine;
        private int _hoverColumn;
        /// <summary>
        /// Bumped on every mouse motion and handed to RequestHoverAsync, so a hover started for an
        /// older pointer position can be told apart from the latest one.
        /// </summary>
        private int _hoverGeneration;

        #endregion

        /// <summary>
        /// Returns false with an error text and a failure kind instead of throwing. Text goes to a
        /// hidden temp file in the target's directory and is flushed through to storage. The target
        /// is then checked against expectedDisk for existence, byte length and content hash. Only
        /// when it still matches is the temp file swapped in, so a file changed by another program
        /// is never overwritten silently.
        /// </summary>
        private static bool TryAtomicWriteScript(
            string path,
            string text,
            ScriptDiskSnapshot expectedDisk,
            out string error,
            out AtomicWriteFailureKind failureKind)
        {
            error = "";
            failureKind = AtomicWriteFailureKind.None;
            string tempPath = "";
            try
            {
                // The temp file is created in this same directory, so it must exist before
                // anything is written.
                string absolutePath = ResolveAbsoluteScriptPath(path);
                string directory = Path.GetDirectoryName(absolutePath) ?? "";
                if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                {
                    error = "目标目录不存在";
                    failureKind = AtomicWriteFailureKind.IoError;
                    return false;
                }
                // Read-only is detected up front and reported as its own kind, so callers can map
                // it to ScriptSaveStatus.ReadOnly.
                if (File.Exists(absolutePath)
                    && (File.GetAttributes(absolutePath) & FileAttributes.ReadOnly) != 0)
                {
                    error = "目标文件为只读";
                    failureKind = AtomicWriteFailureKind.ReadOnly;
                    return false;
                }
                // For a target named Foo.cs this yields .Foo.cs.<32 hex digits>.saving;
                // FileMode.CreateNew below throws instead of reusing a name that already exists.
                tempPath = Path.Combine(
                    directory,
                    $".{Path.GetFileName(absolutePath)}.{Guid.NewGuid():N}.saving");
                // WriteThrough together with Flush(flushToDisk: true) pushes the bytes to storage
                // before the swap, so a crash cannot leave the target pointing at unwritten data.
                using (var stream = new FileStream(
                    tempPath,
                    FileMode.CreateNew,
                    System.IO.FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                using (var writer = new StreamWriter(stream, ScriptUtf8, 4096, leaveOpen: true))
                {
                    writer.Write(text ?? "");
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }

                // The snapshot said the file existed, so it must still exist and be byte-identical
                // to what the tab last saw.
                if (expectedDisk.Exists)
                {
                    if (!File.Exists(absolutePath))
                    {
                        error = "目标文件在写入前已被删除";
                        failureKind = AtomicWriteFailureKind.Conflict;
                        return false;
                    }
                    // Declared with using var, this handle stays open through File.Replace below;
                    // FileShare.Delete lets the replace go ahead while it is open.
                    using var targetStream = new FileStream(
                        absolutePath,
                        FileMode.Open,
                        System.IO.FileAccess.Read,
                        FileShare.Read | FileShare.Delete);
                    using var reader = new StreamReader(targetStream, ScriptUtf8, true, 4096, leaveOpen: true);
                    string currentText = reader.ReadToEnd();
                    // Length is compared on the raw stream and the hash on the decoded text. For
                    // example, a line appended by another program changes the length, and the
                    // result is Conflict with the target left untouched.
                    if (targetStream.Length != expectedDisk.ByteLength
                        || !string.Equals(
                            ComputeScriptContentHash(currentText),
                            expectedDisk.ContentHash,
                            StringComparison.Ordinal))
                    {
                        error = "目标文件在写入前再次发生外部修改";
                        failureKind = AtomicWriteFailureKind.Conflict;
                        return false;
                    }
                    // Passes no backup file and ignores metadata errors; the temp file is consumed
                    // by the replace.
                    File.Replace(tempPath, absolutePath, null, true);
                }
                else
                {
                    // The snapshot saw no file, so a file appearing here means another program
                    // created it, which is treated as a conflict.
                    if (File.Exists(absolutePath))
                    {
                        error = "目标路径在写入前已被其他程序创建";
                        failureKind = AtomicWriteFailureKind.Conflict;
                        return false;
                    }
                    File.Move(tempPath, absolutePath);
                }
                // The temp file has been moved into place, so clearing the path stops finally from
                // deleting anything.
                tempPath = "";
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                // An exception thrown by an IO call leaves the kind unset. It is classified by
                // whether the target's existence now differs from the snapshot: a difference means
                // Conflict, otherwise IoError.
                if (failureKind == AtomicWriteFailureKind.None)
                {
                    failureKind = File.Exists(ResolveAbsoluteScriptPath(path)) != expectedDisk.Exists
                        ? AtomicWriteFailureKind.Conflict
                        : AtomicWriteFailureKind.IoError;
                }
                return false;
            }
            finally
            {
                // Runs on every early return after the temp file was created, as well as on
                // exceptions, so no .saving file is left behind.
                if (!string.IsNullOrWhiteSpace(tempPath))
                {
                    try
                    {
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch
                    {
                        // 临时文件清理失败不应改变主保存结果。
                    }
                }
            }
        }

        /// <summary>
        /// Takes the disk version into the current conflicted tab and discards the editor buffer
        /// without writing it. It fails with a toast and LastSaveError when the disk file is gone
        /// or cannot be read.
        /// </summary>
        public bool ReloadCurrentExternalConflict()
        {
            if (!TryGetCurrentTab(out var tab) || !tab.HasExternalConflict)
                return false;
            if (!TryReadDiskSnapshot(tab.FilePath, out var disk, out string error) || !disk.Exists)
            {
                LastSaveError = string.IsNullOrWhiteSpace(error) ? "磁盘文件不存在" : error;
                XWEditorInterface.Instance?.ShowToast("无法重新载入：磁盘文件不存在或不可读。", 2);
                return false;
            }
            ApplyDiskSnapshotToTab(tab, disk);
            ExternalConflictReloadCount++;
            LoadTabData(tab.FilePath);
            UpdateScriptList();
            XWEditorInterface.Instance?.ShowToast("已载入磁盘版本；编辑器旧缓冲区未写入磁盘。");
            return true;
        }
        /// <summary>
        /// SaveCurrentTabState runs first so the forced save writes the latest editor text; the
        /// result is true only when the save status is Saved.
        /// </summary>
        public bool OverwriteCurrentExternalConflict()
        {
            if (!TryGetCurrentTab(out var tab) || !tab.HasExternalConflict)
                return false;
            SaveCurrentTabState();
            return SaveTabWithResult(tab.FilePath, forceConflict: true) == ScriptSaveStatus.Saved;
        }
        /// <summary>
        /// Fills the diff window with the editor buffer on one side and the conflicting disk text
        /// on the other, or a placeholder when the disk file was deleted.
        /// </summary>
        public void ShowCurrentExternalConflictDiff()
        {
            if (!TryGetCurrentTab(out var tab) || !tab.HasExternalConflict)
                return;
            SaveCurrentTabState();
            _externalConflictEditorText.Text = tab.Text ?? "";
            _externalConflictDiskText.Text = tab.ConflictDiskExists ? tab.ConflictDiskText ?? "" : "（磁盘文件已被删除）";
            _externalConflictDiffWindow.Title = "C# 外部修改差异 · " + tab.FilePath.GetFile();
            _externalConflictDiffWindow.PopupCentered();
        }
        /// <summary>
        /// Unlike the watcher, this refreshes every non-blueprint tab without the metadata
        /// shortcut, and returns how many tabs are in conflict afterwards.
        /// </summary>
        public int ScanExternalChangesNowForProbe()
        {
            SaveCurrentTabState();
            int count = 0;
            foreach (var tab in _openTabs.Values)
            {
                if (tab.IsBlueprintGenerated)
                    continue;
                ExternalConflictWatcherScanCount++;
                RefreshTabExternalState(tab, tab.FilePath == _currentTabKey);
                if (tab.HasExternalConflict)
                    count++;
            }
            return count;
        }
        /// <summary>
        /// An unsupported path is recorded as WriteFailed before any tab or file is touched.
        /// </summary>
        public ScriptSaveStatus SaveCurrentFileAsForProbe(string path)
        {
            path = NormalizeNewCSharpPath(path);
            if (!IsSupportedScriptPath(path))
            {
                LastSaveStatus = ScriptSaveStatus.WriteFailed;
                return ScriptSaveStatus.WriteFailed;
            }
            return SaveCurrentTabAsAtomic(path);
        }
        /// <summary>
        /// Stopping alone is not enough; Disabled also keeps the timer from processing. Activation
        /// starts the timer only if it is stopped, so a countdown already running is not reset.
        /// </summary>
        private void SetExternalConflictWatcherActive(bool active)
        {
            if (!GodotObject.IsInstanceValid(_externalConflictWatcher))
                return;
            if (active)
            {
                _externalConflictWatcher.ProcessMode = ProcessModeEnum.Inherit;
                if (_externalConflictWatcher.IsStopped())
                    _externalConflictWatcher.Start();
                return;
            }
            _externalConflictWatcher.Stop();
            _externalConflictWatcher.ProcessMode = ProcessModeEnum.Disabled;
        }
        /// <summary>
        /// The current buffer is stored into its tab first, so the refresh compares the latest
        /// text. finally clears the guard even if a refresh throws.
        /// </summary>
        private void ScanExternalChangesFromWatcher()
        {
            if (!_workspaceActive || _externalConflictWatcherScanning)
                return;
            _externalConflictWatcherScanning = true;
            try
            {
                SaveCurrentTabState();
                foreach (var tab in _openTabs.Values)
                {
                    if (tab.IsBlueprintGenerated || !DiskMetadataMayHaveChanged(tab))
                        continue;
                    ExternalConflictWatcherScanCount++;
                    RefreshTabExternalState(tab, tab.FilePath == _currentTabKey);
                }
            }
            finally
            {
                _externalConflictWatcherScanning = false;
            }
        }
        /// <summary>
        /// A cheap pre-check before a full refresh. While a tab is in conflict it compares against
        /// the conflicting disk snapshot, otherwise against the saved baseline. If both sides agree
        /// the file is absent, nothing changed. Any exception answers true, so the full refresh
        /// makes the decision.
        /// </summary>
        private static bool DiskMetadataMayHaveChanged(ScriptTabInfo tab)
        {
            try
            {
                string path = ResolveAbsoluteScriptPath(tab.FilePath);
                bool exists = File.Exists(path);
                bool expected = tab.HasExternalConflict ? tab.ConflictDiskExists : tab.DiskExists;
                if (exists != expected)
                    return true;
                if (!exists)
                    return false;
                var info = new FileInfo(path);
                long expectedLength = tab.HasExternalConflict ? tab.ConflictDiskByteLength : tab.DiskByteLength;
                ulong expectedModifiedTime = tab.HasExternalConflict
                    ? tab.ConflictModifiedTime
                    : tab.ModifiedTime;
                // Length comes from FileInfo on the absolute path, and the modified time from
                // Godot using the tab's own path.
                return info.Length != expectedLength
                       || Godot.FileAccess.GetModifiedTime(tab.FilePath) != expectedModifiedTime;
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Save As moves the current tab to a new path only after the atomic write succeeds; any
        /// failure leaves the tab, its key and its text as they were. The target's snapshot is read
        /// first and passed as expectedDisk, so overwriting an existing file succeeds only if it
        /// does not change in between.
        /// </summary>
        private ScriptSaveStatus SaveCurrentTabAsAtomic(string path)
        {
            LastSaveError = "";
            if (!TryGetCurrentTab(out var sourceTab) || sourceTab.IsBlueprintGenerated)
            {
                LastSaveStatus = ScriptSaveStatus.ReadOnly;
                return ScriptSaveStatus.ReadOnly;
            }
            // Saving as the tab's own path is allowed. A path held by a different tab is refused,
            // because two tabs would then share one key in _openTabs.
            if (_openTabs.ContainsKey(path)
                && !string.Equals(path, _currentTabKey, StringComparison.OrdinalIgnoreCase))
            {
                LastSaveError = "目标文件已在另一个标签中打开";
                SaveAsRollbackCount++;
                LastSaveStatus = ScriptSaveStatus.WriteFailed;
                return ScriptSaveStatus.WriteFailed;
            }
            SaveCurrentTabState();
            string oldKey = _currentTabKey;
            string text = sourceTab.Text;
            if (!TryReadDiskSnapshot(path, out var expectedDisk, out string error))
            {
                LastSaveError = error;
                SaveAsRollbackCount++;
                LastSaveStatus = ScriptSaveStatus.WriteFailed;
                return ScriptSaveStatus.WriteFailed;
            }
            if (!TryAtomicWriteScript(path, text, expectedDisk, out string saveError, out var failureKind))
            {
                LastSaveError = saveError;
                SaveAsRollbackCount++;
                XWEditorInterface.Instance?.ShowToast("另存为失败；原标签保持不变：" + LastSaveError, 2);
                // Maps the failure kind to a save status: ReadOnly to ReadOnly, Conflict to
                // Conflict, and IoError or anything else to WriteFailed.
                LastSaveStatus = failureKind == AtomicWriteFailureKind.ReadOnly
                    ? ScriptSaveStatus.ReadOnly
                    : failureKind == AtomicWriteFailureKind.Conflict
                        ? ScriptSaveStatus.Conflict
                        : ScriptSaveStatus.WriteFailed;
                return LastSaveStatus;
            }
            var savedDisk = BuildSavedSnapshot(path, text);

            // Reusing the old index keeps the tab in the same position in the tab order after its
            // key changes.
            int tabIndex = _tabKeys.IndexOf(oldKey);
            _openTabs.Remove(oldKey);
            _openTabs[path] = sourceTab;
            if (tabIndex >= 0)
                _tabKeys[tabIndex] = path;

            sourceTab.FilePath = path;
            sourceTab.FileExtension = path.GetExtension();
            sourceTab.Text = text;
            sourceTab.HasUnsavedChanges = false;
            // The saved snapshot becomes the new disk baseline, so the watcher does not report
            // this write as an outside change.
            ApplyDiskBaseline(sourceTab, savedDisk);
            ClearExternalConflict(sourceTab);
            _currentTabKey = path;
            AtomicSaveCount++;
            // The code model and the member registry are told about the new path and text, not the
            // old key.
            XWCSharpCodeModel.RequestSourceUpdate(path, text);
            XWBPCSharpMemberRegistry.Instance.NotifyScriptSaved(path);
            LoadTabData(path);
            UpdateScriptList();
            LastSaveStatus = ScriptSaveStatus.Saved;
            return ScriptSaveStatus.Saved;
        }

        #region IDE 服务
        /// <summary>
        /// Order matters: Shift+F12 and Shift+F5 are tested before plain F12 and F5, because the
        /// plain checks do not look at Shift. When a matching button is disabled the method returns
        /// false, leaving the key unconsumed. Format, quick fix, F9 and the Ctrl+Alt+Z/Y rename
        /// undo and redo do not check any button state.
        /// </summary>
        private bool HandleIdeShortcut(InputEventKey key)
        {
            if (key.Keycode == Key.F12 && key.ShiftPressed)
            {
                if (_referencesButton?.Disabled == true) return false;
                _ = ShowReferencesAtCaretAsync();
                return true;
            }
            if (key.Keycode == Key.F12)
            {
                if (_definitionButton?.Disabled == true) return false;
                _ = NavigateToDefinitionAtCaretAsync();
                return true;
            }
            if (key.Keycode == Key.F2)
            {
                if (_renameButton?.Disabled == true) return false;
                _ = ShowRenameDialogAtCaretAsync();
                return true;
            }
            if (key.Keycode == Key.F && key.AltPressed && key.ShiftPressed)
            {
                FormatDocumentOrSelection();
                return true;
            }
            if (key.Keycode == Key.Period && key.CtrlPressed)
            {
                ShowQuickFixMenu();
                return true;
            }
            if (key.Keycode == Key.F9)
            {
                _codeEdit.ToggleBreakpoint(_codeEdit.GetCaretLine());
                return true;
            }
            if (key.Keycode == Key.F5 && key.ShiftPressed)
            {
                if (_debugStopButton?.Disabled == true) return false;
                _ = StopDebugSessionAsync();
                return true;
            }
            if (key.Keycode == Key.F5)
            {
                if (_debugStartButton?.Disabled == true) return false;
                _ = StartDebugSessionAsync();
                return true;
            }
            if (key.Keycode == Key.Z && key.CtrlPressed && key.AltPressed)
            {
                _ = UndoLastProjectRenameAsync();
                return true;
            }
            if (key.Keycode == Key.Y && key.CtrlPressed && key.AltPressed)
            {
                _ = RedoLastProjectRenameAsync();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Invalidating first makes in-flight query results stale. The timers are stopped and also
        /// disabled, and the hover popup is hidden.
        /// </summary>
        private void SuspendIdeBackgroundWork()
        {
            InvalidateIdeRequests();
            _hoverTimer?.Stop();
            _renamePreviewTimer?.Stop();
            if (_hoverTimer != null)
                _hoverTimer.ProcessMode = ProcessModeEnum.Disabled;
            if (_renamePreviewTimer != null)
                _renamePreviewTimer.ProcessMode = ProcessModeEnum.Disabled;
            if (GodotObject.IsInstanceValid(_symbolInfoPopup))
                _symbolInfoPopup.Hide();
        }
        /// <summary>
        /// Only re-enables processing; the timers restart on the next mouse motion or rename input,
        /// not here.
        /// </summary>
        private void ResumeIdeBackgroundWork()
        {
            if (_hoverTimer != null)
                _hoverTimer.ProcessMode = ProcessModeEnum.Inherit;
            if (_renamePreviewTimer != null)
                _renamePreviewTimer.ProcessMode = ProcessModeEnum.Inherit;
        }

        /// <summary>
        /// The code editor and tab bar must already be assigned, since their signals are subscribed
        /// here. A missing debug host throws. Undo and redo buttons are optional and null-checked,
        /// while every other unique-named node is required.
        /// </summary>
        private void InitializeIdeFeatures()
        {
            _debugHost = XWScriptDebugHost.GetOrCreate(this);
            if (!GodotObject.IsInstanceValid(_debugHost))
                throw new InvalidOperationException("Could not create the ModEditor script debug host.");
            _debugPreviewRoot = _debugHost.CreatePreviewRoot();
            _debugSession = new XWScriptDebugSession(_debugHost, _debugPreviewRoot);
            InitializeDebugWorkbench();
            _definitionButton = GetNode<Button>("%DefinitionButton");
            _referencesButton = GetNode<Button>("%ReferencesButton");
            _renameButton = GetNode<Button>("%RenameButton");
            _renameUndoButton = GetNodeOrNull<Button>("%RenameUndoButton");
            _renameRedoButton = GetNodeOrNull<Button>("%RenameRedoButton");
            _formatButton = GetNode<Button>("%FormatButton");
            _quickFixButton = GetNode<Button>("%QuickFixButton");
            _debugStartButton = GetNode<Button>("%DebugStartButton");
            _debugStopButton = GetNode<Button>("%DebugStopButton");
            _debugStatusLabel = GetNode<Label>("%DebugStatusLabel");
            _referencesWindow = GetNode<Window>("%ReferencesWindow");
            _referencesHeader = GetNode<Label>("%ReferencesHeader");
            _referencesList = GetNode<ItemList>("%ReferencesList");
            _renameDialog = GetNode<ConfirmationDialog>("%RenameDialog");
            _renameInput = GetNode<LineEdit>("%RenameInput");
            _renamePreviewLabel = GetNode<RichTextLabel>("%RenamePreviewLabel");
            _symbolInfoPopup = GetNode<PopupPanel>("%SymbolInfoPopup");
            _symbolInfoLabel = GetNode<RichTextLabel>("%SymbolInfoLabel");
            _quickFixPopup = GetNode<PopupMenu>("%QuickFixPopup");

            var registry = Registry.Class.XWClassRegistry.Instance;
            _definitionButton.Icon = registry.GetUIIcon("MemberMethod");
            _referencesButton.Icon = registry.GetUIIcon("Search");
            _renameButton.Icon = registry.GetUIIcon("Rename");
            if (_renameUndoButton != null) _renameUndoButton.Icon = registry.GetUIIcon("Back");
            if (_renameRedoButton != null) _renameRedoButton.Icon = registry.GetUIIcon("Forward");
            _formatButton.Icon = registry.GetUIIcon("CombineLines");
            _quickFixButton.Icon = registry.GetUIIcon("StatusWarning");
            _debugStartButton.Icon = registry.GetUIIcon("Debug");
            _debugStopButton.Icon = registry.GetUIIcon("Stop");

            // One-shot timers act as debounces: hover fires 0.45 s after the last motion, and the
            // rename preview 0.28 s after the last keystroke.
            _hoverTimer = new Timer { OneShot = true, WaitTime = 0.45 };
            _hoverTimer.Timeout += RequestHoverFromTimer;
            AddChild(_hoverTimer);
            _renamePreviewTimer = new Timer { OneShot = true, WaitTime = 0.28 };
            _renamePreviewTimer.Timeout += RunDebouncedRenamePreview;
            AddChild(_renamePreviewTimer);

            _definitionButton.Pressed += () => _ = NavigateToDefinitionAtCaretAsync();
            _referencesButton.Pressed += () => _ = ShowReferencesAtCaretAsync();
            _renameButton.Pressed += () => _ = ShowRenameDialogAtCaretAsync();
            if (_renameUndoButton != null)
                _renameUndoButton.Pressed += () => _ = UndoLastProjectRenameAsync();
            if (_renameRedoButton != null)
                _renameRedoButton.Pressed += () => _ = RedoLastProjectRenameAsync();
            _formatButton.Pressed += FormatDocumentOrSelection;
            _quickFixButton.Pressed += ShowQuickFixMenu;
            _debugStartButton.Pressed += () => _ = StartDebugSessionAsync();
            _debugStopButton.Pressed += async () => await StopDebugSessionAsync();
            _referencesList.ItemActivated += JumpToReference;
            _referencesWindow.CloseRequested += _referencesWindow.Hide;
            _renameInput.TextChanged += _ => RequestRenamePreview();
            _renameDialog.Confirmed += () => _ = ApplyPendingRenameAsync();
            _quickFixPopup.IdPressed += _ => ApplyPendingQuickFix();
            _codeEdit.GuiInput += OnCodeEditIdeGuiInput;
            // Any edit or tab switch invalidates pending IDE requests, so their results are
            // discarded when they arrive.
            _codeEdit.TextChanged += InvalidateIdeRequests;
            _scriptTabBar.TabChanged += _ => InvalidateIdeRequests();
            UpdateDebugControls();
        }

        /// <summary>
        /// Returns false with no toast when the answer is stale; a toast is shown only when a
        /// current answer has no source definition.
        /// </summary>
        public async Task<bool> NavigateToDefinitionAtCaretAsync()
        {
            var result = await QuerySymbolAtCaretAsync(false, IdeRequestKind.Definition);
            if (!result.IsCurrent)
                return false;
            var info = result.Info;
            if (info?.Definition == null)
            {
                XWEditorInterface.Instance?.ShowToast("当前符号没有可跳转的 Mod 源码定义");
                return false;
            }
            OpenFileAt(info.Definition.FilePath, info.Definition.Line, info.Definition.Column);
            return true;
        }

        /// <summary>
        /// The old list is cleared only for a current answer, so a stale query leaves the shown
        /// references alone. Paths are made relative to the project root captured with the request.
        /// </summary>
        public async Task<int> ShowReferencesAtCaretAsync()
        {
            var result = await QuerySymbolAtCaretAsync(true, IdeRequestKind.References);
            if (!result.IsCurrent)
                return 0;
            var info = result.Info;
            _referenceLocations.Clear();
            _referencesList.Clear();
            if (info == null)
            {
                XWEditorInterface.Instance?.ShowToast("光标处没有可解析的 C# 符号");
                return 0;
            }
            _referenceLocations.AddRange(info.References);
            _referencesHeader.Text = $"{info.Display} · {_referenceLocations.Count} 处（仅当前 Mod）";
            string root = result.Stamp.ProjectRoot;
            foreach (var reference in _referenceLocations)
            {
                string relative = SafeRelativePath(root, reference.FilePath);
                _referencesList.AddItem($"{relative}:{reference.Line + 1}:{reference.Column + 1}   {reference.Preview}");
            }
            _referencesWindow.PopupCentered();
            return _referenceLocations.Count;
        }
        /// <summary>
        /// ItemActivated gives a long index, so it is range-checked before the cast.
        /// </summary>
        private void JumpToReference(long index)
        {
            if (index < 0 || index >= _referenceLocations.Count) return;
            var reference = _referenceLocations[(int)index];
            OpenFileAt(reference.FilePath, reference.Line, reference.Column);
            _referencesWindow.Hide();
        }
        /// <summary>
        /// Returns null both when the answer is stale and when the query failed.
        /// </summary>
        internal async Task<XWCSharpIdeService.SymbolInfoResult> GetHoverAndSignatureAtCaretAsync()
        {
            var result = await QuerySymbolAtCaretAsync(false, IdeRequestKind.HoverSignature);
            return result.IsCurrent ? result.Info : null;
        }
        /// <summary>
        /// Captures a stamp of project root, file, source and caret offset plus a pending overlay;
        /// if capture fails, the default result has IsCurrent false. After the query and the probe
        /// gate, the stamp is checked again, and stale results never reach LastSymbolInfo. A
        /// current failure shows a toast and returns as current with null info, so callers treat it
        /// as no symbol; a stale failure is swallowed.
        /// </summary>
        private async Task<IdeSymbolQueryResult> QuerySymbolAtCaretAsync(
            bool includeReferences,
            IdeRequestKind requestKind)
        {
            if (!TryCaptureIdeRequest(out var stamp, out var pendingOverlay))
                return default;
            try
            {
                XWCSharpIdeService.SymbolInfoResult info = includeReferences
                    ? await XWCSharpIdeService.FindReferencesAsync(
                        stamp.ProjectRoot,
                        stamp.FilePath,
                        stamp.Source,
                        stamp.Offset,
                        pendingOverlay)
                    : await XWCSharpIdeService.GetSymbolInfoAsync(
                        stamp.ProjectRoot,
                        stamp.FilePath,
                        stamp.Source,
                        stamp.Offset,
                        pendingOverlay);
                await WaitForIdeResultGateForProbeAsync(requestKind, stamp.FilePath);
                if (!IsIdeRequestCurrent(stamp))
                    return default;
                LastSymbolInfo = info;
                return new IdeSymbolQueryResult(true, stamp, info);
            }
            catch (Exception exception)
            {
                if (IsIdeRequestCurrent(stamp))
                {
                    XWEditorInterface.Instance?.ShowToast(exception.GetBaseException().Message, 1);
                    return new IdeSymbolQueryResult(true, stamp, null);
                }
                return default;
            }
        }

        /// <summary>
        /// Only mouse motion with a file open counts. The line is clamped to [0, lineCount-1] and
        /// the column to the line length; in a 40-line document a line of 57 becomes 39. Stop then
        /// Start resets the countdown, so the hover query waits for the pointer to rest.
        /// </summary>
        private void OnCodeEditIdeGuiInput(InputEvent @event)
        {
            if (@event is not InputEventMouseMotion motion || !HasFileOpen())
                return;
            Vector2I lineColumn = _codeEdit.GetLineColumnAtPos(new Vector2I(
                Mathf.RoundToInt(motion.Position.X),
                Mathf.RoundToInt(motion.Position.Y)));
            _hoverLocalPosition = motion.Position;
            _hoverLine = Mathf.Clamp(lineColumn.Y, 0, Math.Max(0, _codeEdit.GetLineCount() - 1));
            _hoverColumn = Mathf.Clamp(lineColumn.X, 0, _codeEdit.GetLine(_hoverLine).Length);
            _hoverGeneration++;
            _hoverTimer.Stop();
            _hoverTimer.Start();
            if (_symbolInfoPopup.Visible)
                _symbolInfoPopup.Hide();
        }

        /// <summary>
        /// Passes the generation current when the timer fires, which is the one from the last mouse
        /// motion.
        /// </summary>
        private void RequestHoverFromTimer()
        {
            _ = RequestHoverAsync(_hoverGeneration);
        }
        #endregion
    }
}
