using Godot;

/// <summary>
/// Gives a character a DestroyComponent.
/// </summary>
[GlobalClass, Tool]
public partial class DestroyComponentDefinition : CharacterComponentDefinition
{
    public override CharacterComponentRuntime CreateRuntime() => new DestroyComponent();
}
