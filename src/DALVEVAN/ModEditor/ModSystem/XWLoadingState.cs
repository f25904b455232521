namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Immutable snapshot of the loading state.
/// </summary>
public sealed record XWLoadingState(
    XWLoadingKind Kind,
    string Status,
    double? Progress = null,
    string Error = "",
    bool CanStart = false,
    bool CanClearCache = false);
