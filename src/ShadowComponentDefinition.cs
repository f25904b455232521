using Godot;

/// <summary>
/// Gives a character a ShadowComponent: the shadow's scale and its offset from the character.
/// </summary>
[GlobalClass, Tool]
public partial class ShadowComponentDefinition : CharacterComponentDefinition
{
    [Export] public Vector2 shadowScale = Vector2.One;
    [Export] public Vector2 offset = Vector2.Zero;

    public override CharacterComponentRuntime CreateRuntime() => new ShadowComponent();
}
