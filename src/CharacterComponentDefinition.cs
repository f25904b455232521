using Godot;

/// <summary>
/// Data of one character component, held in a .tres; the character builds a runtime from it.
/// </summary>
[GlobalClass, Tool]
public abstract partial class CharacterComponentDefinition : Resource
{
    // The id GetRuntime looks components up by, e.g. "character.fire" or "character.attack.0".
    [Export] public string key = "";

    public abstract CharacterComponentRuntime CreateRuntime();
}
