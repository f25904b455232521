using Godot;

[GlobalClass, Tool]
public partial class TowerDefenseZombieConfig : TowerDefenseCharacterConfig
{
    [Export] public TowerDefenseEnum.ZOMBIE_PHYSIQUE physique = TowerDefenseEnum.ZOMBIE_PHYSIQUE.NORMAL;
    // Damage per second of eating, and of one smash.
    [Export] public double attack = 100;
    [Export] public double smashAttack = 1800;
    [Export] public bool canImitate = true;
}
