using Godot;

/// <summary>
/// Gives a character a SleepComponent; whether it is nocturnal is its config's sleepTime.
/// </summary>
[GlobalClass, Tool]
public partial class SleepComponentDefinition : CharacterComponentDefinition
{
    // Cells around the character its wake light keeps awake (a coffee lantern); -1 for none.
    [Export] public Vector2I wakeRadius = new(-1, -1);

    public override CharacterComponentRuntime CreateRuntime() => new SleepComponent();
}
