/*
 * Collects compiler warnings and errors for one script as sorted records. The language service
 * opens the script as a document from its project root, source and overlay. The diagnostics of its
 * semantic model are filtered, reduced to id, message, zero-based start line and column and an
 * error flag, then ordered by position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>Compiler diagnostics of one mod script, from the language service's project.</summary>
public static class XWCodeErrorChecker
{
    /// <summary>Line and column are zero-based.</summary>
    public sealed record ErrorData(string Id, string Message, int Line, int Column, bool IsError);

    public static async Task<IReadOnlyList<ErrorData>> CheckAsync(string projectRoot, string filePath, string source, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default)
    {
        var document = XWCSharpIdeService.OpenDocument(projectRoot, filePath, source, overlay);
        var model = await document.GetSemanticModelAsync(token);
        // Roslyn orders severities Hidden, Info, Warning, Error, so this keeps warnings and errors
        // only.
        return model!.GetDiagnostics(cancellationToken: token)
            .Where(diagnostic => diagnostic.Severity >= DiagnosticSeverity.Warning)
            .Select(diagnostic =>
            {
                var start = diagnostic.Location.GetLineSpan().StartLinePosition;
                return new ErrorData(diagnostic.Id, diagnostic.GetMessage(), start.Line, start.Character, diagnostic.Severity == DiagnosticSeverity.Error);
            })
            .OrderBy(error => error.Line).ThenBy(error => error.Column).ToList();
    }
}
