using Godot;

/// <summary>
/// Gives a character a SleepComponent; whether it is nocturnal is its config's sleepTime.
/// </summary>
[GlobalClass, Tool]
public partial class SleepComponentDefinition : CharacterComponentDefinition
{
    public override CharacterComponentRuntime CreateRuntime() => new SleepComponent();
}
