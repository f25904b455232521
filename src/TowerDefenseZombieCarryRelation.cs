/// <summary>
/// Riders on zombies (a jack ghost, a spikeball): a zombie carries one at a time.
/// </summary>
public static class TowerDefenseZombieCarryRelation
{
    public static bool CanStartCarry(TowerDefenseZombie zombie)
        => Godot.GodotObject.IsInstanceValid(zombie) && !zombie.hasGhost && !zombie.hasSpikeball;
}
