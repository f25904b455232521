using System;

/// <summary>
/// Grows its character through stages: after each stage's time it reports the stage reached.
/// </summary>
public class GrowUpComponent : CharacterComponentRuntime
{
    private double _time;
    private int _stage;

    public event Action<int> OnGrow;

    // A growth raised while a save is restored shows the result without its animation.
    public bool IsApplyingRestoredState => Owner?.IsProgressRestoreInFlight ?? false;

    protected override void OnPhysicsProcess(double delta)
    {
        if (ComponentDefinition is not GrowUpComponentDefinition definition || _stage >= definition.growTimes.Count || Owner.IsDie())
            return;
        _time += delta;
        if (_time < definition.growTimes[_stage])
            return;
        _time = 0;
        OnGrow?.Invoke(++_stage);
    }
}
