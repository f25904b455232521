using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character named timers; times holds the length a Run with a negative time takes.
/// </summary>
[GlobalClass, Tool]
public partial class CharacterTimerComponentDefinition : CharacterComponentDefinition
{
    [Export] public Dictionary<string, double> times = new();

    public override CharacterComponentRuntime CreateRuntime() => new CharacterTimerComponent();
}
