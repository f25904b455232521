/*
 * Holds invocation, fault, rejection and sample counts, sampled milliseconds and last diagnostic
 * text per point and owner, as an immutable value-equality record.
 */
namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioExtensionDiagnostic(
    string PointId,
    string OwnerId,
    long InvocationCount,
    long FaultCount,
    long RejectedCount,
    long SampleCount,
    double SampledMilliseconds,
    string LastDiagnostic);
