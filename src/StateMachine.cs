using System.Collections.Generic;

/// <summary>
/// A flat state machine: states by stable id, and transitions taken when an event is sent while
/// their source state is active.
/// </summary>
public sealed class StateMachine
{
    private readonly Dictionary<string, StateHandle> _states = new();
    private readonly Dictionary<(string from, string evt), string> _transitions = new();

    public StateHandle CurrentStateHandle { get; private set; }
    public string CurrentState => CurrentStateHandle?.StableId ?? "";
    public bool IsReleased { get; private set; }
    // Started and not released: its states can be hooked.
    public bool IsInitialized => CurrentStateHandle != null && !IsReleased;

    public StateHandle AddState(string stableId)
    {
        if (!_states.TryGetValue(stableId, out var state))
            _states[stableId] = state = new StateHandle(this, stableId);
        return state;
    }

    public StateHandle GetStateById(string stableId) =>
        stableId != null && _states.TryGetValue(stableId, out var state) ? state : null;

    // A transition from "" is taken from any state.
    public void AddTransition(string from, string evt, string to) => _transitions[(from ?? "", evt)] = to;

    public void Start(string stableId) => ChangeState(GetStateById(stableId));

    /// <summary>
    /// Takes the transition of the active state for this event; false when there is none.
    /// </summary>
    public bool SendEvent(string evt)
    {
        if (IsReleased || CurrentStateHandle == null)
            return false;
        if (!_transitions.TryGetValue((CurrentState, evt), out var to) && !_transitions.TryGetValue(("", evt), out to))
            return false;
        var target = GetStateById(to);
        if (target == null)
            return false;
        ChangeState(target);
        return true;
    }

    /// <summary>
    /// Enters a state directly, e.g. when a save or the host restores it.
    /// </summary>
    public void ChangeState(StateHandle state)
    {
        if (IsReleased || state == null)
            return;
        CurrentStateHandle?.Exit();
        CurrentStateHandle = state;
        state.Enter();
    }

    public void PhysicsProcess(double delta)
    {
        if (!IsReleased)
            CurrentStateHandle?.PhysicsProcess(delta);
    }

    public void Release()
    {
        CurrentStateHandle?.Exit();
        CurrentStateHandle = null;
        IsReleased = true;
    }
}
