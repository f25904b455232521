using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character a GrowUpComponent; growTimes holds the seconds each stage takes.
/// </summary>
[GlobalClass, Tool]
public partial class GrowUpComponentDefinition : CharacterComponentDefinition
{
    [Export] public Array<double> growTimes = new();

    public override CharacterComponentRuntime CreateRuntime() => new GrowUpComponent();
}
