using System.Collections.Generic;

namespace DALVEVAN.ModEditor.ModSystem.Validation;

/// <summary>One problem shown for a mod in the management list.</summary>
public sealed class XWValidationIssue
{
    public enum Severity { Info, Warning, Error }

    public enum IssueCode { RuntimeLoadFailed }

    public IssueCode Code { get; init; }
    public Severity Level { get; init; }
    public string Message { get; init; } = "";
    public List<string>? AffectedModIds { get; init; }
}
