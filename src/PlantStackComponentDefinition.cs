/*
 * Exported resource that sets a stack component's placement kind and creates its
 * PlantStackComponent runtime.
 */
using Godot;

[GlobalClass, Tool]
public partial class PlantStackComponentDefinition : CharacterComponentDefinition
{
    [Export] public string placementKind = PlantStackComponent.DefaultPlacementKind;

    public override CharacterComponentRuntime CreateRuntime()
    {
        return new PlantStackComponent();
    }
}
