using Godot;

/// <summary>
/// Gives a character a GroundMoveComponent walking speed pixels a second.
/// </summary>
[GlobalClass, Tool]
public partial class GroundMoveComponentDefinition : CharacterComponentDefinition
{
    [Export] public double speed = 20;

    public override CharacterComponentRuntime CreateRuntime() => new GroundMoveComponent();
}
