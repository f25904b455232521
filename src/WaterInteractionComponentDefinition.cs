using Godot;

/// <summary>
/// Gives a character a WaterInteractionComponent.
/// </summary>
[GlobalClass, Tool]
public partial class WaterInteractionComponentDefinition : CharacterComponentDefinition
{
    public override CharacterComponentRuntime CreateRuntime() => new WaterInteractionComponent();
}
