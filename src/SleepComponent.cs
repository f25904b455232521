using Godot;

/// <summary>
/// Puts its character to sleep or wakes it when its surroundings change: a nocturnal character
/// sleeps by day unless it was woken (coffee) or the map keeps everything awake, and a sleep buff
/// puts any character to sleep.
/// </summary>
public class SleepComponent : CharacterComponentRuntime
{
    private bool _permanentSleep;
    private long _sleepEffectSequence;

    // A nocturnal character planted by day falls asleep at once.
    protected override void OnBound() => ReevaluateEnvironmentState();

    /// <summary>Orders the sleep buff's entries, so a restore can put them back in order.</summary>
    public long AllocateSleepEffectSequence() => ++_sleepEffectSequence;

    /// <summary>Sleep with no end (a sleep buff of negative duration), or its end.</summary>
    public void ApplyPermanentState(bool asleep)
    {
        _permanentSleep = asleep;
        // A new endless sleep takes a new wake-up (coffee) to end.
        if (asleep && Owner?.instance != null)
            Owner.instance.wakeUp = false;
        ReevaluateEnvironmentState();
    }

    public void ReevaluateEnvironmentState()
    {
        var owner = Owner;
        if (IsReleased || !GodotObject.IsInstanceValid(owner) || owner.instance == null)
            return;
        bool byDay = owner.config?.sleepTime == "Day" && !TowerDefenseManager.GetMapIsNight()
            && !TowerDefenseManager.MapSpecialRulesPreventSleep();
        bool asleep = !owner.IsSleepImmune
            && ((!owner.instance.wakeUp && (byDay || _permanentSleep)) || owner.buff?.BuffHas("Sleep") == true);
        if (asleep == owner.instance.sleep)
            return;
        // Not WakeUp(): that marks the character as woken for good (coffee).
        owner.instance.sleep = asleep;
        owner.OnSleepStateChanged();
    }
}
