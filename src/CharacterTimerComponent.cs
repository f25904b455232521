using System;
using System.Collections.Generic;

/// <summary>
/// Named countdowns of its character; each reports its name through OnTimeout once when it runs out.
/// </summary>
public class CharacterTimerComponent : CharacterComponentRuntime
{
    private readonly Dictionary<string, double> _remaining = new();
    private readonly List<string> _due = new();
    // Extra speed of the timers on top of the character's own (attack speed buffs).
    public double timeScale = 1.0;

    public event Action<string> OnTimeout;

    /// <summary>(Re)starts a timer; a negative time takes the definition's time for that name.</summary>
    public void Run(string name, double time)
    {
        if (time < 0 && ComponentDefinition is CharacterTimerComponentDefinition definition)
            time = definition.times.TryGetValue(name, out double configured) ? configured : 0;
        _remaining[name] = Math.Max(0, time);
    }

    public void Stop(string name) => _remaining.Remove(name);

    public bool IsRunning(string name) => _remaining.ContainsKey(name);

    protected override void OnPhysicsProcess(double delta)
    {
        _due.Clear();
        foreach (var name in new List<string>(_remaining.Keys))
        {
            double left = _remaining[name] - delta * timeScale;
            if (left > 0)
                _remaining[name] = left;
            else
            {
                _remaining.Remove(name);
                _due.Add(name);
            }
        }
        // A handler may Run the same timer again.
        foreach (var name in _due)
            OnTimeout?.Invoke(name);
    }
}
