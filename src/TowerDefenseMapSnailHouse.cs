/*
 * When a plant or zombie is removed from battle on this map, leaves snail slime on its grid cell
 * and, for zombies that pass CanSpawnSnail, sometimes spawns a ZombieImpSnail on that cell, bound
 * to the dead zombie's camp and registered with the wave feature.
 */
using Godot;

public partial class TowerDefenseMapSnailHouse : TowerDefenseMap
{
    internal override void OnBattleCharacterRemoved(TowerDefenseCharacter character)
    {
        // Editor previews, shown characters, removals with suppressed deathrattles, and clients
        // without gameplay authority never leave slime.
        if ((!(character is TowerDefensePlant) && !(character is TowerDefenseZombie)) || character.IsEffectImmune || character.suppressDeathrattles || !character.inGame || character.editorPreviewMode || character.isShow || !TowerDefenseManager._IsGameRunning() || !TowerDefenseManager.HasGameplayAuthority)
            return;

        var manager = TowerDefenseManager.Instance;
        var mapGridPos = manager.GetMapGridPos(character.GetLogicalGlobalPosition());
        if (!manager.CheckMapGridPosIn(mapGridPos))
            return;

        var cell = TowerDefenseManager.GetMapCell(mapGridPos);
        if (!GodotObject.IsInstanceValid(cell))
            return;

        TowerDefenseSnailSlime.LeaveAt(cell);

        // GD.Randf returns a value in [0, 1), so this gives a 20% spawn chance: a roll of 0.15
        // spawns, while 0.2 or higher does not.
        if (character is not TowerDefenseZombie zombie || !CanSpawnSnail(zombie) || GD.Randf() >= 0.2f)
            return;

        var snail = TowerDefenseCharacter.CreateCharacter("ZombieImpSnail", TowerDefenseManager.GetMapCellPlantPos(mapGridPos), mapGridPos, cell.GetGroundHeight(0.5), null) as TowerDefenseZombie;
        if (!GodotObject.IsInstanceValid(snail))
            return;

        TowerDefenseCharacter.InheritSpawnCamp(snail, zombie, false);
        snail.Rise(0.8, 0, true, true, 150, true);
        TowerDefenseManager.CurrentControl.GetFeature<TowerDefenseBattleFeatureWave>("Wave")?.AddSpawnCharacter(snail);
        TowerDefenseManager.PublishSpawnedCharacter("ZombieImpSnail", snail, true, 0.8, true, "", null);
    }

    internal static bool CanSpawnSnail(TowerDefenseZombie zombie)
    {
        // When the mask flags equal 4, the flags recorded at death are checked instead, falling
        // back to the config; bit 2 being set blocks the spawn.
        return !zombie.isShovel
            && !zombie.IsBossCharacter
            && zombie is not TowerDefenseZombieImpSnail
            && zombie is not TowerDefenseZombieSnailShell
            && ((zombie.instance.maskFlags == 4 ? zombie.instance.MaskFlagsAtDeath ?? zombie.config.maskFlags : zombie.instance.maskFlags) & 2) == 0;
    }
}
