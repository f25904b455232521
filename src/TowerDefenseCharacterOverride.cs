using Godot;

/// <summary>
/// Per-spawn changes to a character, saved with the level event that spawns it: the same values a
/// packet's override carries.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterOverride : TowerDefensePacketOverride
{
}
