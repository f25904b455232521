using Godot;

/// <summary>
/// A shovel tool, looked up by name in ResourceManager.SHOVELS.
/// </summary>
[GlobalClass]
public partial class ShovelConfig : Resource
{
}
