using Godot;

/// <summary>
/// Gives a character a ScaredComponent: enemies within scaredRadius cells make it hide.
/// </summary>
[GlobalClass, Tool]
public partial class ScaredComponentDefinition : CharacterComponentDefinition
{
    [Export] public float scaredRadius = 1;
    [Export] public double downTime = 0.5;
    [Export] public double upTime = 0.5;

    public override CharacterComponentRuntime CreateRuntime() => new ScaredComponent();
}
