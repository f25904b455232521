using Godot;
using Godot.Collections;

/// <summary>
/// Per-spawn changes to a character, saved with the level event that spawns it.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterOverride : Resource
{
    [Export] public bool hypnoses;

    public void Init(Dictionary data)
    {
        hypnoses = data.GetValueOrDefault("Hypnoses", false).AsBool();
    }

    public Dictionary Export() => new() { ["Hypnoses"] = hypnoses };
}
