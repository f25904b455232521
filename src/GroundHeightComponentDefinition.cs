using Godot;

/// <summary>
/// Gives a character a GroundHeightComponent; waterDepth is how deep it wades in water.
/// </summary>
[GlobalClass, Tool]
public partial class GroundHeightComponentDefinition : CharacterComponentDefinition
{
    [Export] public double waterDepth = 40;

    public override CharacterComponentRuntime CreateRuntime() => new GroundHeightComponent();
}
