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
        bool asleep = ShouldSleep();
        if (asleep == owner.instance.sleep)
            return;
        // Not WakeUp(): that marks the character as woken for good (coffee).
        owner.instance.sleep = asleep;
        owner.OnSleepStateChanged();
    }

    /// <summary>The sleep rule: whether the character should be asleep now.</summary>
    public bool ShouldSleep()
    {
        var owner = Owner;
        if (IsReleased || !GodotObject.IsInstanceValid(owner) || owner.instance == null)
            return false;
        bool byDay = owner.config?.sleepTime == "Day" && !TowerDefenseManager.GetMapIsNight()
            && !TowerDefenseManager.MapSpecialRulesPreventSleep();
        return !owner.IsSleepImmune
            && ((!owner.instance.wakeUp && (byDay || _permanentSleep) && !HasContinuousWakeSource()) || owner.buff?.BuffHas("Sleep") == true);
    }

    /// <summary>Whether this character's wake light (its definition's wakeRadius) reaches target.</summary>
    public bool CoversWakeTarget(TowerDefenseCharacter target)
    {
        Vector2I radius = (ComponentDefinition as SleepComponentDefinition)?.wakeRadius ?? new Vector2I(-1, -1);
        if (IsReleased || radius.X < 0 || !GodotObject.IsInstanceValid(target) || target == Owner || Owner.IsDie())
            return false;
        Vector2I distance = (target.gridPos - Owner.gridPos).Abs();
        return distance.X <= radius.X && distance.Y <= radius.Y;
    }

    /// <summary>Whether a friendly wake light (a coffee lantern) keeps this character awake.</summary>
    public bool HasContinuousWakeSource()
    {
        var manager = TowerDefenseManager.Instance;
        if (IsReleased || !GodotObject.IsInstanceValid(manager))
            return false;
        foreach (var value in manager.GetCampFriendly(Owner.camp))
        {
            var source = value.As<TowerDefenseCharacter>();
            if (GodotObject.IsInstanceValid(source) && source.sleepComponent?.CoversWakeTarget(Owner) == true)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A woken sleeper has done what waking made it do: the wake-up is used up, so it sleeps again
    /// unless something keeps it awake.
    /// </summary>
    public void CompleteWakeAction()
    {
        if (IsReleased || Owner?.instance == null)
            return;
        Owner.instance.wakeUp = false;
        ReevaluateEnvironmentState();
    }
}
