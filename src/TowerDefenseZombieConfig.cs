/*
 * Adds zombie-only values, editable in the Godot inspector, to the shared character config:
 * physique and eating attack.
 */
using Godot;

[GlobalClass, Tool]
public partial class TowerDefenseZombieConfig : TowerDefenseCharacterConfig
{
    [Export] public TowerDefenseEnum.ZOMBIE_PHYSIQUE physique = TowerDefenseEnum.ZOMBIE_PHYSIQUE.NORMAL;
    // Damage per second of eating.
    [Export] public double attack = 100;
}
