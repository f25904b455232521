using Godot;
using Godot.Collections;

/// <summary>
/// A shovel tool: what digging up a character with it does.
/// </summary>
[GlobalClass]
public partial class ShovelConfig : Resource
{
    [Export] public Array<ShovelEventConfig> eventList = new();

    public void Execute(TowerDefenseCharacter character)
    {
        foreach (var eventConfig in eventList)
            eventConfig.Execute(character);
    }
}
