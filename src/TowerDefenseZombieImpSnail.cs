/// <summary>
/// The snail imp that may rise where a plant or zombie falls on the snail house map; its scene
/// gives its looks and stats.
/// </summary>
public partial class TowerDefenseZombieImpSnail : TowerDefenseZombie { }
