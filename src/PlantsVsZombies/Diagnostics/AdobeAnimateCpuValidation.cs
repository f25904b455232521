/*
 * Declares the data records for a CPU validation report. Options give the report path and a fault
 * value, and the other records hold per-frame errors and per-resource summaries. JsonPropertyOrder
 * fixes the order of fields in the serialized JSON.
 */
using System.Text.Json.Serialization;
namespace PlantsVsZombies.Diagnostics;

internal sealed record AdobeAnimateCpuValidationOptions(
    string ReportPath,
    AdobeAnimateCpuValidationFault Fault)
{
    /// <summary>
    /// Uses the given path unchanged, with no fault.
    /// </summary>
    public static AdobeAnimateCpuValidationOptions Normal(string reportPath) =>
        new(reportPath, AdobeAnimateCpuValidationFault.None);

    /// <summary>
    /// Appends a suffix to the export path, so "out/pea" becomes
    /// "out/pea.adobe-animate-cpu-validation.json".
    /// </summary>
    public static AdobeAnimateCpuValidationOptions ForExport(string exportPath) =>
        new(exportPath + ".adobe-animate-cpu-validation.json",
            AdobeAnimateCpuValidationFault.None);
}

/// <summary>
/// Each failure is located by resource, clip name and frame index.
/// </summary>
internal sealed record AdobeAnimateCpuValidationError(
    [property: JsonPropertyOrder(0)] string ResourcePath,
    [property: JsonPropertyOrder(1)] string Clip,
    [property: JsonPropertyOrder(2)] int Frame,
    [property: JsonPropertyOrder(3)] string FailureCode,
    [property: JsonPropertyOrder(4)] string Detail);

/// <summary>
/// Counts for one resource.
/// </summary>
internal sealed record AdobeAnimateCpuDefinitionSummary(
    [property: JsonPropertyOrder(0)] string ResourcePath,
    [property: JsonPropertyOrder(1)] int ClipCount,
    [property: JsonPropertyOrder(2)] int FrameCount,
    [property: JsonPropertyOrder(3)] int ExpectedVisibleItems,
    [property: JsonPropertyOrder(4)] int CpuMeshItems,
    [property: JsonPropertyOrder(5)] int NativeSpriteItems,
    [property: JsonPropertyOrder(6)] int RenderSlotCount,
    [property: JsonPropertyOrder(7)] int MeshCapacity,
    [property: JsonPropertyOrder(8)] int StateTexels,
    [property: JsonPropertyOrder(9)] bool PoseArrayReady);
