/*
 * Runs a zombie that shoots projectiles and keeps summoning "ZombieNormalPeaShooterSingle"
 * characters next to itself. _Ready looks up the fire and timer components, copies the exported
 * settings into the fire component and subscribes Timeout. BatchUpdate starts the "Spawn" timer,
 * each timeout summons one zombie and restarts it, and DieEntered stops it. The halfHp and
 * isAttack flags are shared by the attack, damage-point and armor handlers to decide which
 * outer-arm sprite layers get filtered.
 */
using System;
using Godot;

[Tool]
public partial class TowerDefenseZombieNormalPeashooterZ : TowerDefenseZombie
{
    /// <summary>
    /// Copied into the fire component as a float on every BatchUpdate, so a change made at runtime
    /// takes effect on the next update.
    /// </summary>
    [Export] public double fireInterval = 1.5;
    [Export] public int fireNum = 1;
    [Export] public string projectileName = "ZombiePea";
    [Export] public double spawnInterval = 10.0;

    public FireComponent? fireComponent;

    private ZombieNormalPeashooterZSprite? _zombieSprite;

    private CharacterTimerComponent? _timerComponent;

    public bool halfHp;
    public bool isAttack;

    /// <summary>
    /// Checked before the spawn timer starts, again on each timeout and once more inside
    /// SpawnZombie.
    /// </summary>
    private bool CanSummon => inGame && !die && !nearDie && !isDestroy;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;

        fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        _timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
        // A released timer is neither subscribed here nor unsubscribed in _ExitTree.
        if (_timerComponent is { IsReleased: false })
            _timerComponent.OnTimeout += Timeout;
        _zombieSprite = sprite as ZombieNormalPeashooterZSprite;

        if (IsNodeReady())
        {
            fireComponent!.fireInterval = (float)fireInterval;
            fireComponent.fireNum = fireNum;
            // Only the first fire check gets the projectile name, and the cast throws if that
            // projectile is not a FireComponentProjectileSingle.
            if (fireComponent.fireCheckList.Count > 0)
            {
                ((FireComponentProjectileSingle)fireComponent.fireCheckList[0].projectile).projectileName =
                    projectileName;
            }
        }

        ConfigureWaterLineVisualLayers(["Zombie_duckytube", "Zombie_whitewater", "Zombie_whitewater2"]);
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint()) return;
        fireComponent!.fireInterval = (float)fireInterval;
        if (!TowerDefenseManager.Instance.IsGameRunning()) return;
        if (!CanSummon) return;

        // The timer is started only when it is not already running, so repeated updates don't
        // reset the countdown. With spawnInterval 10, the first summon comes about 10 seconds
        // after summoning becomes allowed, then every 10 seconds.
        if (_timerComponent != null && _timerComponent.IsRunning("Spawn") == false)
            _timerComponent.Run("Spawn", spawnInterval);
    }

    public void Timeout(string timerName)
    {
        // Timeouts of other timers are ignored, and so is a timeout that arrives after the zombie
        // can no longer summon.
        if (!"Spawn".Equals(timerName) || !CanSummon) return;

        SpawnZombie();
        _timerComponent?.Run("Spawn", spawnInterval);
    }

    public override void DieEntered()
    {
        // Stopped before the base death handling, so no summon can fire during the death sequence.
        _timerComponent?.Stop("Spawn");
        base.DieEntered();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_timerComponent is { IsReleased: false })
            _timerComponent.OnTimeout -= Timeout;
    }

    public override void AttackEntered()
    {
        base.AttackEntered();
        isAttack = true;
        // The hand and lower-arm layers are filtered only while the arm is intact; once the "Arm"
        // damage point sets halfHp, only the upper arm stays filtered.
        if (HasShield())
        {
            sprite.SetFliters(["Zombie_outerarm_upper"], true);
            if (!halfHp) sprite.SetFliters(["Zombie_outerarm_hand", "Zombie_outerarm_lower"], true);
        }
    }

    public override void AttackExited()
    {
        base.AttackExited();
        isAttack = false;
        if (HasShield())
            sprite.SetFliters(["Zombie_outerarm_upper", "Zombie_outerarm_hand", "Zombie_outerarm_lower"], false);
    }

    public override void DieProcessing(double delta)
    {
        base.DieProcessing(delta);
        // The death animation plays at twice the zombie's current time scale.
        sprite.timeScale = timeScale * 2.0;
    }

    public override void DamagePointReach(string damagePointName)
    {
        base.DamagePointReach(damagePointName);

        switch (damagePointName)
        {
            case "Arm":
                halfHp = true;
                sprite.SetFliters(["Zombie_outerarm_upper"], true);
                break;
            case "Head":
                // The head part gets a random X between -100 and 100 and a fixed Y of -300.
                // Disabling the fire component stops a headless zombie from shooting.
                DamagePartCreate("Head", _zombieSprite!.head,
                    new Vector2((float)GD.RandRange(-100, 100), -300)
                    , false, new Vector2(-25, -30));
                fireComponent!.alive = false;
                break;
        }
    }

    public override void ArmorDamagePointReach(string armorName, int stage)
    {
        base.ArmorDamagePointReach(armorName, stage);

        // Reapplies the attack-time arm filters after an armor stage change, but only mid-attack
        // and only past stage 0.
        if (isAttack && HasShield() && stage > 0)
        {
            sprite.SetFliters(["Zombie_outerarm_upper"], true);
            if (!halfHp) sprite.SetFliters(["Zombie_outerarm_hand", "Zombie_outerarm_lower"], true);
        }
    }

    public override void SpawnZombie()
    {
        // Only a peer with gameplay authority summons, and never while the sprite is paused.
        if (!CanSummon || sprite.pause || TowerDefenseManager.HasGameplayAuthority != true) return;

        Vector2 spawnPosition = GetLogicalGlobalPosition();
        TowerDefenseCharacter? summonedZombie = TowerDefenseCharacter.CreateCharacter(
            "ZombieNormalPeaShooterSingle",
            spawnPosition,
            gridPos,
            0,
            this);
        if (!GodotObject.IsInstanceValid(summonedZombie)) return;

        summonedZombie.Rise(2.5, 0, true, true, 150, true);
        TowerDefenseCharacter.InheritSpawnCamp(summonedZombie, this);

        // The host registers the summon under a fresh sync id and broadcasts the same spawn name,
        // grid cell, position, scales, hypnosis flag and 2.5 rise time, so clients can reproduce
        // it.
        if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
        {
            TowerDefenseControlNew currentControl = TowerDefenseManager.CurrentControl;
            if (GodotObject.IsInstanceValid(currentControl))
            {
                int syncId = currentControl.GetNextSyncId();
                currentControl.RegisterSyncCharacter(syncId, summonedZombie);
                MultiPlayerManager.Instance.SendSpawnCharacterAt("ZombieNormalPeaShooterSingle",
                    gridPos.X, gridPos.Y, syncId,
                    GetInheritedSpawnHitpointScale(summonedZombie),
                    GetInheritedSpawnVisualScale(summonedZombie).X,
                    instance.hypnoses,
                    2.5, true, spawnPosition.X, spawnPosition.Y, false, 0, "", null);
            }
        }
    }

    public override void Purify()
    {
        if (!GodotObject.IsInstanceValid(cell)) return;

        // Non-host clients only remove the zombie and leave the planting to the host.
        if (Global.IsMultiplayerMode && !MultiPlayerManager.Instance.isHost)
        {
            Destroy();
            return;
        }

        TowerDefensePacketConfig packetConfig = TowerDefenseManager.GetPacketConfig("PlantPeashooterZ");
        // The plant is placed only if the cell accepts it, but the zombie is destroyed either way.
        if (cell.CanPacketPlant(packetConfig))
        {
            TowerDefenseCharacter character = packetConfig.Plant(gridPos);
            character.WakeUp();
            if (instance.hypnoses) character.EnsureSpawnHypnosis();
            TowerDefenseManager.PublishSpawnedCharacter("PlantPeashooterZ", character);
        }

        Destroy();
    }
}
