using Godot;

/// <summary>
/// A collectable reward; config is the tool it stands for (a ShovelConfig, a MowerConfig ...).
/// </summary>
[GlobalClass]
public partial class CollectableConfig : Resource
{
    [Export] public Resource config;
}
