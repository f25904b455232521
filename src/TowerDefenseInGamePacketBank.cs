using Godot;

/// <summary>
/// The in-battle packet bank panel; its rect is where a held packet counts as over the bank.
/// </summary>
public partial class TowerDefenseInGamePacketBank : Control
{
}
