/*
 * Holds the shared state of the script editor: per-tab records keyed by string, alongside a string
 * list and a queue of keys, lists of diagnostics, search hits and reference locations, a build
 * cancellation source and a lock object. Three static fields hold preview loader state that every
 * editor instance shares.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using DALVEVAN.ModEditor;
using DALVEVAN.ModEditor.Debugging;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// IDE 级脚本编辑器主界面。
/// </summary>
public partial class XWScriptEditor : PanelContainer
{
    private readonly Dictionary<string, ScriptTabInfo> _openTabs = new();
    private readonly List<string> _tabKeys = new();
    private readonly Queue<string> _pendingCloseKeys = new();
    private readonly List<DiagnosticListEntry> _diagnosticEntries = new();
    private readonly List<SearchMatch> _searchMatches = new();

    /// <summary>
    /// Empty string, not null, is the starting value, so key comparisons need no null check.
    /// </summary>
    private string _currentTabKey = "";
    /// <summary>
    /// Starts at -1, which indexes no entry of _searchMatches.
    /// </summary>
    private int _activeSearchMatch = -1;
    private string _pendingCloseTabKey = "";
    private string _activeProjectRoot = "";
    /// <summary>
    /// Created up front, so the field is not null before its first use.
    /// </summary>
    private CancellationTokenSource _buildLifetimeCts = new();
    private readonly object _scriptDebugSnapshotLock = new();

    /// <summary>最近一次脚本保存失败原因。</summary>
    public string LastSaveError { get; private set; } = "";

    private readonly List<XWCSharpIdeService.LocationResult> _referenceLocations = new();

    private String _pendingRenameText = "";

    /// <summary>
    /// Immutable line and column pair, set only through the constructor.
    /// </summary>
    private readonly struct SearchMatch
    {
        public SearchMatch(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }
        public int Column { get; }
    }

    private sealed record CallbackPreviewScope(string ProjectRoot, Assembly Assembly);
    /// <summary>
    /// Static, so this loader and the two strings below are shared by every editor instance.
    /// </summary>
    private static readonly ValriLioAssemblyLoader CallbackPreviewLoader = new();
    private static string _callbackPreviewOwnerId = "";
    private static string _callbackPreviewAssemblyPath = "";

    /// <summary>
    /// The false argument makes this encoding emit no byte-order mark.
    /// </summary>
    private static readonly UTF8Encoding ScriptUtf8 = new(false);

    /// <summary>
    /// Per-tab record; the Conflict fields repeat the Disk fields for a second, separate disk
    /// snapshot.
    /// </summary>
    private class ScriptTabInfo
    {
        public string FilePath = "";
        public string Text = "";
        public int CursorLine, CursorColumn, ScrollVertical;
        public bool HasUnsavedChanges;
        public ulong ModifiedTime;
        public bool DiskExists;
        public long DiskByteLength;
        public string DiskContentHash = "";
        public bool HasExternalConflict;
        public bool ConflictDiskExists;
        public long ConflictDiskByteLength;
        public string ConflictDiskText = "";
        public string ConflictDiskContentHash = "";
        public ulong ConflictModifiedTime;
        /// <summary>
        /// Defaults to an empty array rather than null, so it can be enumerated before assignment.
        /// </summary>
        public int[] Breakpoints = Array.Empty<int>();
        public XWBlueprintGeneratedCSharpPolicy.LinkState GeneratedLinkState;
        /// <summary>
        /// True for every LinkState except None.
        /// </summary>
        public bool IsBlueprintGenerated => GeneratedLinkState != XWBlueprintGeneratedCSharpPolicy.LinkState.None;
        public string BlueprintSourcePath = "";
        public string FileExtension = "";
    }

    private sealed class DiagnosticListEntry
    {
        public XWCodeErrorChecker.ErrorData Diagnostic;
        public string FilePath = "";
    }
}
