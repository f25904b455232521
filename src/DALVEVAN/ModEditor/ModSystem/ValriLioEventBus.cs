/*
 * Holds the small records passed through mod operations: an entity handle, the context describing
 * where an operation came from, and a command outcome.
 */
using System.Numerics;
namespace DALVEVAN.ModEditor.ModSystem;
public readonly record struct ValriLioEntityHandle(System.Guid SessionId, long Id) { public bool IsValid => SessionId!=System.Guid.Empty && Id!=0; }
public sealed record ValriLioEventContext(System.Guid SessionId, System.Guid OperationId, string SourceMod,
    ValriLioEventOrigin Origin, ValriLioAuthority Authority, string Reason) { public string NetworkSessionId { get; init; } = ""; }
/// <summary>
/// Accepted counts a NoOp outcome as success as well as Completed.
/// </summary>
public sealed record ValriLioCommandResult(ValriLioCommandStatus Status, string Diagnostic){public bool Accepted=>Status is ValriLioCommandStatus.Completed or ValriLioCommandStatus.NoOp;}
