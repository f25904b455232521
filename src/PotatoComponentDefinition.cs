using Godot;

/// <summary>
/// Gives a character a PotatoComponent rising after readyTime seconds.
/// </summary>
[GlobalClass, Tool]
public partial class PotatoComponentDefinition : CharacterComponentDefinition
{
    [Export] public float readyTime = 15f;

    public override CharacterComponentRuntime CreateRuntime() => new PotatoComponent();
}
