using Godot;

/// <summary>
/// Puts its character to sleep or wakes it when its surroundings change: a nocturnal character
/// sleeps by day unless it was woken (coffee) or the map keeps everything awake, and a sleep buff
/// puts any character to sleep.
/// </summary>
public class SleepComponent : CharacterComponentRuntime
{
    private bool Nocturnal => (ComponentDefinition as SleepComponentDefinition)?.nocturnal ?? false;

    public void ReevaluateEnvironmentState()
    {
        var owner = Owner;
        if (IsReleased || !GodotObject.IsInstanceValid(owner) || owner.instance == null)
            return;
        bool byDay = Nocturnal && !owner.instance.wakeUp && !TowerDefenseManager.GetMapIsNight()
            && !TowerDefenseManager.MapSpecialRulesPreventSleep();
        bool asleep = !owner.IsSleepImmune && (byDay || owner.buff?.BuffHas("Sleep") == true);
        if (asleep == owner.instance.sleep)
            return;
        // Not WakeUp(): that marks the character as woken for good (coffee).
        owner.instance.sleep = asleep;
        owner.OnSleepStateChanged();
    }
}
