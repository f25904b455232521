using System;

/// <summary>
/// One state of a StateMachine, found by its stable id; code hooks its enter, exit and physics
/// step here.
/// </summary>
public sealed class StateHandle
{
    private readonly StateMachine _machine;

    public string StableId { get; }
    public bool IsValid => _machine != null && !_machine.IsReleased;
    public bool IsActive => IsValid && _machine.CurrentStateHandle == this;

    public event Action Entered;
    public event Action Exited;
    public event Action<double> PhysicsProcessing;

    internal StateHandle(StateMachine machine, string stableId)
    {
        _machine = machine;
        StableId = stableId;
    }

    internal void Enter() => Entered?.Invoke();

    internal void Exit() => Exited?.Invoke();

    internal void PhysicsProcess(double delta) => PhysicsProcessing?.Invoke(delta);

    public override string ToString() => StableId;
}
