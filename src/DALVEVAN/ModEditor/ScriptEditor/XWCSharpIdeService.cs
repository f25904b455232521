/*
 * Answers the script editor's queries with Roslyn: symbol info, references, rename previews,
 * formatting and "using" quick fixes. Each query calls OpenDocument, which builds a fresh
 * AdhocWorkspace from the .cs files on disk, then lays the unsaved texts and the current source
 * over them, so no workspace state outlives a call. The metadata references are gathered once, on
 * first use, and shared by every project built. Positions come in as character offsets, or as a
 * zero-based line for quick fixes, and go out as LocationResult values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Rename;
using Microsoft.CodeAnalysis.Text;

namespace DALVEVAN.ModEditor.ScriptEditor;

/// <summary>
/// The script editor's C# language service on Roslyn: every .cs file below the mod's project
/// root forms one project, with the open editor texts laid over the disk files.
/// </summary>
public static class XWCSharpIdeService
{
    /// <summary>Line and column are zero-based; Preview is the trimmed source line.</summary>
    public sealed record LocationResult(string FilePath, int Line, int Column, string Preview);

    public sealed class SymbolInfoResult
    {
        public string Name { get; init; } = "";
        public string Display { get; init; } = "";
        public string Documentation { get; init; } = "";
        /// <summary>Null when the symbol is declared outside the mod's sources.</summary>
        public LocationResult Definition { get; init; }
        public IReadOnlyList<LocationResult> References { get; init; } = Array.Empty<LocationResult>();
    }

    public sealed record FileEdit(string FilePath, string OldText, string NewText);

    public sealed class RenamePreview
    {
        public string OldName { get; init; } = "";
        public string NewName { get; init; } = "";
        public IReadOnlyList<FileEdit> Edits { get; init; } = Array.Empty<FileEdit>();
        public IReadOnlyList<LocationResult> Locations { get; init; } = Array.Empty<LocationResult>();
    }

    public sealed record QuickFix(string Title, string NewSource);

    /// <summary>
    /// Lazy makes the scan of assemblies run once, on first use.
    /// </summary>
    private static readonly Lazy<MetadataReference[]> References = new(() =>
    {
        // The runtime's own assemblies plus every loaded one, which includes GodotSharp and the game.
        var paths = ((AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string) ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(assembly => !assembly.IsDynamic && assembly.Location.Length > 0).Select(assembly => assembly.Location));
        // Paths that no longer exist are dropped, and only the first path for each file name is
        // kept, compared case-insensitively; the runtime's list comes first in the Concat, so its
        // entries win over loaded copies of the same name.
        return paths.Where(File.Exists).DistinctBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
            .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path)).ToArray();
    });

    /// <summary>
    /// Full paths in a case-insensitive dictionary make different spellings of one file map to one
    /// document.
    /// </summary>
    private static string Key(string path) => Path.GetFullPath(path);

    /// <summary>The project with filePath's text set to source and the overlay's texts replacing the disk files.</summary>
    internal static Document OpenDocument(string projectRoot, string filePath, string source, IReadOnlyDictionary<string, string> overlay)
    {
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With a blank or missing root, the project holds only the overlay and the current file.
        if (!string.IsNullOrWhiteSpace(projectRoot) && Directory.Exists(projectRoot))
        {
            foreach (var path in Directory.EnumerateFiles(projectRoot, "*.cs", SearchOption.AllDirectories))
            {
                var parts = Path.GetRelativePath(projectRoot, path).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Any path segment named bin or obj, or starting with a dot, excludes the file,
                // e.g. obj/Debug/X.cs or .godot/Y.cs.
                if (!parts.Any(part => part is "bin" or "obj" || part.StartsWith('.')))
                    texts[Key(path)] = File.ReadAllText(path);
            }
        }
        // The overlay replaces disk texts, and the current source is written last, so it wins even
        // over an overlay entry for the same path.
        foreach (var (path, text) in overlay ?? new Dictionary<string, string>())
            texts[Key(path)] = text;
        texts[Key(filePath)] = source ?? "";

        var workspace = new AdhocWorkspace();
        var projectId = ProjectId.CreateNewId();
        // Builds a library with nullable annotations only, unsafe code allowed and C# 12 parsing.
        var solution = workspace.CurrentSolution.AddProject(ProjectInfo.Create(projectId, VersionStamp.Create(), "ModScripts", "ModScripts", LanguageNames.CSharp,
            compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Annotations, allowUnsafe: true),
            parseOptions: new CSharpParseOptions(LanguageVersion.CSharp12),
            metadataReferences: References.Value));
        // The current file was always added to texts, so an id is always found here.
        DocumentId current = null;
        foreach (var (path, text) in texts)
        {
            var id = DocumentId.CreateNewId(projectId);
            solution = solution.AddDocument(id, Path.GetFileName(path), SourceText.From(text), filePath: path);
            if (string.Equals(path, Key(filePath), StringComparison.OrdinalIgnoreCase))
                current = id;
        }
        // The document is looked up in the workspace's solution after the changes are applied.
        workspace.TryApplyChanges(solution);
        return workspace.CurrentSolution.GetDocument(current);
    }

    internal static async Task<Compilation> CompileAsync(string projectRoot, string filePath, string source, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default) =>
        await OpenDocument(projectRoot, filePath, source, overlay).Project.GetCompilationAsync(token);

    public static Task<SymbolInfoResult> GetSymbolInfoAsync(string projectRoot, string filePath, string source, int offset, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default) =>
        QueryAsync(projectRoot, filePath, source, offset, overlay, false, token);

    public static Task<SymbolInfoResult> FindReferencesAsync(string projectRoot, string filePath, string source, int offset, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default) =>
        QueryAsync(projectRoot, filePath, source, offset, overlay, true, token);

    private static async Task<ISymbol> SymbolAtAsync(Document document, int offset, CancellationToken token)
    {
        var text = await document.GetTextAsync(token);
        // An offset outside the text is pulled back in: 500 in a 300-character text becomes 300.
        offset = Math.Clamp(offset, 0, text.Length);
        var symbol = await SymbolFinder.FindSymbolAtPositionAsync(document, offset, token);
        // A caret just after an identifier still names it.
        if (symbol == null && offset > 0)
            symbol = await SymbolFinder.FindSymbolAtPositionAsync(document, offset - 1, token);
        return symbol;
    }

    private static async Task<SymbolInfoResult> QueryAsync(string projectRoot, string filePath, string source, int offset, IReadOnlyDictionary<string, string> overlay, bool includeReferences, CancellationToken token)
    {
        var document = OpenDocument(projectRoot, filePath, source, overlay);
        var symbol = await SymbolAtAsync(document, offset, token);
        if (symbol == null)
            return null;
        var solution = document.Project.Solution;
        // References are gathered only for FindReferencesAsync; symbol info alone skips that
        // search.
        var references = includeReferences ? await ReferencesAsync(symbol, solution, token) : new List<LocationResult>();
        var documentation = "";
        try
        {
            // Only the summary element is kept, trimmed.
            var xml = symbol.GetDocumentationCommentXml(cancellationToken: token);
            if (!string.IsNullOrWhiteSpace(xml))
                documentation = XElement.Parse(xml).Element("summary")?.Value.Trim() ?? "";
        }
        catch (System.Xml.XmlException)
        {
            // A malformed doc comment just shows no documentation.
        }
        // A symbol declared only in metadata has no source location, so its Definition is null.
        var definition = symbol.Locations.FirstOrDefault(location => location.IsInSource);
        // Distinct works through the record's value equality; the result is sorted by path, then
        // line, then column.
        return new SymbolInfoResult
        {
            Name = symbol.Name,
            Display = symbol.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat),
            Documentation = documentation,
            Definition = definition == null ? null : ToLocation(definition),
            References = references.Distinct().OrderBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(item => item.Line).ThenBy(item => item.Column).ToList()
        };
    }

    /// <summary>The symbol's declarations in source and every reference to it.</summary>
    private static async Task<List<LocationResult>> ReferencesAsync(ISymbol symbol, Solution solution, CancellationToken token)
    {
        var locations = new List<LocationResult>();
        foreach (var referenced in await SymbolFinder.FindReferencesAsync(symbol, solution, token))
        {
            // Source declarations are listed with the references, so the list also shows where the
            // symbol is declared.
            locations.AddRange(referenced.Definition.Locations.Where(location => location.IsInSource).Select(ToLocation));
            locations.AddRange(referenced.Locations.Select(location => ToLocation(location.Location)));
        }
        return locations;
    }

    private static LocationResult ToLocation(Location location)
    {
        var span = location.GetLineSpan();
        // Only source locations reach this method, so SourceTree is set.
        var line = location.SourceTree!.GetText().Lines[span.StartLinePosition.Line];
        return new LocationResult(span.Path, span.StartLinePosition.Line, span.StartLinePosition.Character, line.ToString().Trim());
    }

    /// <summary>The texts every file would have after renaming the symbol at offset; null when there is none to rename.</summary>
    public static async Task<RenamePreview> PreviewRenameAsync(string projectRoot, string filePath, string source, int offset, string newName, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default)
    {
        var document = OpenDocument(projectRoot, filePath, source, overlay);
        var symbol = await SymbolAtAsync(document, offset, token);
        // Renaming is refused for a symbol with no source declaration or for a name that is not a
        // valid identifier; a null name counts as invalid.
        if (symbol == null || !symbol.Locations.Any(location => location.IsInSource) || !SyntaxFacts.IsValidIdentifier(newName ?? ""))
            return null;
        var solution = document.Project.Solution;
        var renamed = await Renamer.RenameSymbolAsync(solution, symbol, new SymbolRenameOptions(), newName, token);
        var edits = new List<FileEdit>();
        // Each changed document gives one edit with its whole text before and after.
        foreach (var id in renamed.GetChanges(solution).GetProjectChanges().SelectMany(change => change.GetChangedDocuments()))
        {
            var before = await solution.GetDocument(id)!.GetTextAsync(token);
            var after = await renamed.GetDocument(id)!.GetTextAsync(token);
            edits.Add(new FileEdit(solution.GetDocument(id)!.FilePath!, before.ToString(), after.ToString()));
        }
        // Locations come from the solution before the rename, so they point at the old name.
        var locations = await ReferencesAsync(symbol, solution, token);
        return new RenamePreview
        {
            OldName = symbol.Name,
            NewName = newName,
            Edits = edits.OrderBy(edit => edit.FilePath, StringComparer.OrdinalIgnoreCase).ToList(),
            Locations = locations.Distinct().ToList()
        };
    }

    /// <summary>Formats the whole source, or only the given span when length is not negative.</summary>
    public static string Format(string source, int start = 0, int length = -1)
    {
        using var workspace = new AdhocWorkspace();
        // The text is parsed without project references, so the formatting is syntax-only.
        var root = CSharpSyntaxTree.ParseText(source ?? "", new CSharpParseOptions(LanguageVersion.CSharp12)).GetRoot();
        var formatted = length < 0
            ? Formatter.Format(root, workspace)
            : Formatter.Format(root, new TextSpan(Math.Clamp(start, 0, root.FullSpan.Length), Math.Clamp(length, 0, root.FullSpan.Length - Math.Clamp(start, 0, root.FullSpan.Length))), workspace);
        return formatted.ToFullString();
    }

    /// <summary>
    /// For an unknown type or name on the line, one "using" fix per namespace of the references
    /// that declares a type by that name.
    /// </summary>
    public static async Task<IReadOnlyList<QuickFix>> GetQuickFixesAsync(string projectRoot, string filePath, string source, int line, IReadOnlyDictionary<string, string> overlay, CancellationToken token = default)
    {
        var document = OpenDocument(projectRoot, filePath, source, overlay);
        var compilation = await document.Project.GetCompilationAsync(token);
        var tree = await document.GetSyntaxTreeAsync(token);
        var root = (Microsoft.CodeAnalysis.CSharp.Syntax.CompilationUnitSyntax)await tree!.GetRootAsync(token);
        // CS0246 is an unknown type or namespace and CS0103 an unknown name; for each one starting
        // on the given line, the token at its start gives the missing name.
        var names = compilation!.GetSemanticModel(tree).GetDiagnostics(cancellationToken: token)
            .Where(diagnostic => diagnostic.Id is "CS0246" or "CS0103" && diagnostic.Location.GetLineSpan().StartLinePosition.Line == line)
            .Select(diagnostic => root.FindToken(diagnostic.Location.SourceSpan.Start).ValueText).Distinct().ToList();
        // Namespaces that are already imported are matched by the text of their name and skipped.
        var existing = root.Usings.Select(item => item.Name?.ToString()).ToHashSet();
        var fixes = new List<QuickFix>();
        foreach (var name in names)
        {
            // Every namespace, at any depth, with a public type of exactly that name offers a fix,
            // whatever the type's arity.
            foreach (var ns in Namespaces(compilation.GlobalNamespace).Where(ns => ns.GetTypeMembers(name).Any(type => type.DeclaredAccessibility == Accessibility.Public)))
            {
                var nsName = ns.ToDisplayString();
                if (existing.Contains(nsName))
                    continue;
                // Each fix is the whole file's source with one using directive added after the
                // existing ones.
                var updated = root.AddUsings(SyntaxFactory.UsingDirective(SyntaxFactory.ParseName(nsName)).NormalizeWhitespace().WithTrailingTrivia(SyntaxFactory.ElasticLineFeed));
                fixes.Add(new QuickFix($"using {nsName};", updated.ToFullString()));
            }
        }
        // A namespace offered for two names gives one fix; fixes are ordered by title, ordinal.
        return fixes.DistinctBy(fix => fix.Title).OrderBy(fix => fix.Title, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Walks all namespaces depth-first, each before its children; the global namespace itself is
    /// not returned.
    /// </summary>
    private static IEnumerable<INamespaceSymbol> Namespaces(INamespaceSymbol root)
    {
        foreach (var child in root.GetNamespaceMembers())
        {
            yield return child;
            foreach (var nested in Namespaces(child))
                yield return nested;
        }
    }
}
