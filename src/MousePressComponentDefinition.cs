using Godot;

/// <summary>
/// Gives a character a MousePressComponent; with aim, a press on it starts aiming at a cell.
/// </summary>
[GlobalClass, Tool]
public partial class MousePressComponentDefinition : CharacterComponentDefinition
{
    [Export] public bool aim;

    public override CharacterComponentRuntime CreateRuntime() => new MousePressComponent();
}
