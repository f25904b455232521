/*
 * Attaches a spikeball carrier to a zombie struck by a projectile, bursting the wheels of enemy
 * vehicles first. Only the projectile path supplies a source camp, so direct and damage-over-time
 * hits return at Run's first check. The camp picks which carrier is spawned and whether it is
 * hypnotised, and in multiplayer the spawn is registered and broadcast with the carrying zombie's
 * sync id.
 */
using Godot;
using static Global;
using ZLogger;

/// <summary>
///     Roguelike灰烬模式-钉球-攻击时获得钉球.
/// </summary>
[GlobalClass]
public partial class TowerDefenseCharacterEventSpikeballAttach : TowerDefenseCharacterEventBase
{
    public override void Execute(Vector2 pos, TowerDefenseCharacter target)
    {
        Run(target);
    }

    public override void ExecuteDps(Vector2 pos, TowerDefenseCharacter target, double delta)
    {
        Run(target);
    }

    public override void ExecuteProject(TowerDefenseProjectile projectile, TowerDefenseCharacter target)
    {
        // A null projectile yields a null camp, which also makes Run do nothing.
        Run(target, projectile?.camp);
    }

    /// <summary>
    ///     判断该僵尸是否为载具
    /// </summary>
    internal static bool IsVehicle(TowerDefenseZombie zombie)
    {
        return zombie.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.CAR;
    }

    /// <summary>
    ///     执行逻辑.
    /// </summary>
    public static void Run(TowerDefenseCharacter target,
        TowerDefenseEnum.CHARACTER_CAMP? sourceCamp = null,
        TowerDefenseCharacter source = null)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !sourceCamp.HasValue ||
            target is not TowerDefenseZombie { } zombie || !GodotObject.IsInstanceValid(zombie) ||
            zombie.IsEffectImmune || zombie.IsDie() || zombie.isDestroy ||
            zombie.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS)
            return;
        var sameCamp = zombie.camp == sourceCamp.Value;
        // Only vehicles hit from another camp burst their wheels, even when no spikeball is
        // attached afterwards.
        if (!sameCamp && IsVehicle(zombie))
            // 载具会爆轮
            zombie.BurstWheel();
        // State is checked again after the wheel burst; a zombie holds one spikeball at most, and
        // its registration component must allow carrying.
        if (zombie.IsDie() || zombie.isDestroy || zombie.hasSpikeball || zombie.isRise ||
            !zombie.targetRegistrationComponent.canCarry)
            return;
        // Same-camp hits spawn ItemSpikeball, others ItemSpikeballM; a plant projectile on a
        // plant-camp zombie picks ItemSpikeball.
        var resourceID = sameCamp ? "ItemSpikeball" : "ItemSpikeballM";
        var carrierWorldPosition = zombie.GetLogicalGlobalPosition();
        var shouldApplyHypnosis = sourceCamp == TowerDefenseEnum.CHARACTER_CAMP.PLANT;
        var character = TowerDefenseCharacter.CreateCharacter(resourceID, carrierWorldPosition, zombie.gridPos,
            zombie.groundHeight);
        if (character is not ITowerDefenseSpikeballCarrier carrier)
            return;
        if (shouldApplyHypnosis)
            character.Hypnoses();
        source?.InheritSandboxTeam(character);
        // A carrier that fails to attach is destroyed so it is not left standing alone.
        if (carrier.Carry(zombie) is null)
        {
            character.Destroy();
            return;
        }

        var control = TowerDefenseManager.CurrentControl;
        if (!Global.IsMultiplayerMode || !GodotObject.IsInstanceValid(control))
            return;
        // The sync id is registered before sending so peers can map the new character, and
        // carrierSyncId tells them which zombie carries it.
        var syncId = control.GetNextSyncId();
        control.RegisterSyncCharacter(syncId, character);
        MultiPlayerManager.Instance.SendSpawnCharacterAt(resourceID, zombie.gridPos.X, zombie.gridPos.Y, syncId, 1d, 1d,
            shouldApplyHypnosis, 0d, true, carrierWorldPosition.X, carrierWorldPosition.Y, false, zombie.groundHeight,
            "", new Godot.Collections.Dictionary { { "carrierSyncId", zombie.syncId } }, "");
    }
}
