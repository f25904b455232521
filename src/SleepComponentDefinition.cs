using Godot;

[GlobalClass, Tool]
public partial class SleepComponentDefinition : CharacterComponentDefinition
{
    // A nocturnal character sleeps by day.
    [Export] public bool nocturnal = true;

    public override CharacterComponentRuntime CreateRuntime() => new SleepComponent();
}
