using System;
using System.Collections.Generic;

/// <summary>
/// Runs a tutorial's steps in order: a step is entered when the one before it is met, then
/// stepped once a frame until it is met itself.
/// </summary>
public class TutorialRunner
{
    private readonly IReadOnlyList<(Action Enter, Func<bool> Step)> _steps;

    public TutorialRunner(IReadOnlyList<(Action Enter, Func<bool> Step)> steps) => _steps = steps;

    /// <summary>The index of the step being run; the step count once all are met.</summary>
    public int Current { get; private set; }

    public bool IsFinished => Current >= _steps.Count;

    public void Start()
    {
        Current = 0;
        if (!IsFinished) _steps[0].Enter();
    }

    public void Process()
    {
        if (IsFinished || !_steps[Current].Step()) return;
        Current++;
        if (!IsFinished) _steps[Current].Enter();
    }
}
