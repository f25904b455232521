using Godot;

[GlobalClass, Tool]
public partial class DancingComponentDefinition : CharacterComponentDefinition
{
    public override CharacterComponentRuntime CreateRuntime() => new DancingComponent();
}
