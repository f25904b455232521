using Godot;
using Godot.Collections;

/// <summary>
/// Per-spawn changes to a packet, saved with the level event that adds it.
/// </summary>
[GlobalClass]
public partial class TowerDefensePacketOverride : Resource
{
    [Export] public bool hypnoses;

    public void Init(Dictionary data)
    {
        hypnoses = data.GetValueOrDefault("Hypnoses", false).AsBool();
    }

    public Dictionary Export() => new() { ["Hypnoses"] = hypnoses };
}
