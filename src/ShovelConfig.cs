using Godot;

/// <summary>
/// A shovel tool, looked up by name in ResourceManager.SHOVELS.
/// </summary>
[GlobalClass]
public partial class ShovelConfig : Resource
{
    /// <summary>Run in order on the character the shovel digs.</summary>
    [Export] public Godot.Collections.Array<ShovelEventConfig> events = new();
}
