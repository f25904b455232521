using Godot;

/// <summary>
/// One entry of a wave's zombie pool.
/// </summary>
[GlobalClass]
public partial class TowerDefenseLevelSpawnConfig : Resource
{
    // The packet name of the zombie.
    [Export] public string zombie = "";
}
