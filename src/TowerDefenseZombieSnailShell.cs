/// <summary>
/// A snail shell zombie of the snail house map; like the snail imp, it never breeds a snail.
/// </summary>
public partial class TowerDefenseZombieSnailShell : TowerDefenseZombie { }
