/*
 * Immutable records hold resource index data: scan roots with a mod flag, found files with their
 * root and type, built-in seeds and candidates, and a result that bundles both lists.
 */
using System.Collections.Generic;

namespace DALVEVAN.ModEditor.ResourceEditors.GUI.GameplayLogic;

internal sealed record XWEditorResourceIndexRoot(
    string RootPath,
    bool IsModResource);

internal sealed record XWEditorResourceFile(
    string FilePath,
    string RootPath,
    bool IsModResource,
    string ResourceType);

/// <summary>
/// A seed also carries its source file and reference property, and its thumbnail may be null.
/// </summary>
internal sealed record XWEditorBuiltInResourceSeed(
    string DisplayName,
    string ResourcePath,
    string SourceFilePath,
    string ReferenceProperty,
    string? ThumbnailPath);

internal sealed record XWEditorBuiltInResourceCandidate(
    string DisplayName,
    string ResourcePath,
    string? ThumbnailPath);

/// <param name="Files">The resource files returned by the scan.</param>
/// <param name="BuiltInResources">The built-in resource candidates.</param>
internal sealed record XWEditorResourceIndexResult(
    List<XWEditorResourceFile> Files,
    List<XWEditorBuiltInResourceCandidate> BuiltInResources);
