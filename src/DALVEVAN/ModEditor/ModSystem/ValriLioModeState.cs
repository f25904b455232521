/*
 * Holds six init-only values describing one match loop. Being a record, it compares by value, and
 * changed snapshots are made with `with` expressions rather than by editing an instance.
 */
using System;
namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Immutable host snapshot for one stock match loop.</summary>
public sealed record ValriLioModeState
{
    public Guid Session { get; init; }
    public string LevelKey { get; init; }
    public string Mode { get; init; }
    public bool Running { get; init; }
    public bool Failed { get; init; }
    public bool PendingOperations { get; init; }

    public ValriLioModeState(
        Guid Session, string LevelKey, string Mode, bool Running,
        bool Failed, bool PendingOperations)
    {
        this.Session = Session;
        this.LevelKey = LevelKey;
        this.Mode = Mode;
        this.Running = Running;
        this.Failed = Failed;
        this.PendingOperations = PendingOperations;
    }
}
