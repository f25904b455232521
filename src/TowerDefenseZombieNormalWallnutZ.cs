/*
 * Runs a zombie that keeps summoning other zombies on a repeating "Spawn" timer while it is in
 * play and not dying. It cracks its head texture in stages as damage points are reached, raises a
 * second zombie when it is destroyed, and becomes a plant when purified. The timer cycle works in
 * order: _Ready subscribes Timeout, BatchUpdate starts the timer, Timeout spawns and restarts it,
 * DieEntered stops it, and _ExitTree unsubscribes. The head crack stage lives in one field while
 * another records what the sprite actually shows, and BatchUpdate retries until the two match. In
 * multiplayer the host gives each spawned character a sync id and broadcasts it.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;
using static TowerDefenseManager;
[Tool]
public partial class TowerDefenseZombieNormalWallnutZ : TowerDefenseZombie
{
    //冷却间隔
    [Export]
    public double spawnInterval = 10;
    /// <summary>
    /// Null when the base sprite is not this type; every head access goes through validity checks
    /// in TryApplyWallnutHeadDamageStage.
    /// </summary>
    private ZombieNormalWallnutZSprite _zombieSprite = null;
    private CharacterTimerComponent _timerComponent = null;
    /// <summary>
    /// Gates starting the timer, handling its timeout and SpawnZombie, so a dying or destroyed
    /// zombie never summons.
    /// </summary>
    private bool CanSummon => inGame && !die &&!nearDie &&!isDestroy;
    private const string DeathGargantuarPacket = "ZombieGargantuar";
    private const string WALLNUT_BODY_MEDIA = "Wallnut_bodyZ.png";
    private const string WALLNUT_CRACKED_1 = "uid://dcp5c0lfioj40";
    private const string WALLNUT_CRACKED_2 = "uid://chnqmt3nvma3e";
    private const string WALLNUT_DAMAGE_STAGE_KEY = "wallnutZHeadDamageStage";
    private const int WALLNUT_HEAD_DAMAGE_STAGE_NONE = 0;
    private const int WALLNUT_HEAD_DAMAGE_STAGE_ONE = 1;
    private const int WALLNUT_HEAD_DAMAGE_STAGE_TWO = 2;
    /// <summary>
    /// Desired crack stage, always kept in 0..2 by SetWallnutHeadDamageStage.
    /// </summary>
    private int _wallnutHeadDamageStage = WALLNUT_HEAD_DAMAGE_STAGE_NONE;
    /// <summary>
    /// Stage last shown on the sprite; -1 means nothing has been applied yet, so BatchUpdate keeps
    /// retrying until an apply succeeds.
    /// </summary>
    private int _appliedWallnutHeadDamageStage = -1;
    /// <summary>
    /// Makes DestroySet spawn its replacement at most once, even if called repeatedly.
    /// </summary>
    private bool _deathSpawned = false;
    /// <summary>
    /// Set once the "Arm" damage point is reached; after that the hand and lower-arm layers are no
    /// longer re-enabled.
    /// </summary>
    public bool halfHp = false;
    public bool isAttack = false;
    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        base._Ready();
        // The class is a [Tool] script, so in the editor it skips timer wiring and texture swaps.
        if (Engine.IsEditorHint())
        {
            return;
        }
        _zombieSprite = sprite as ZombieNormalWallnutZSprite;
        _timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
        if (_timerComponent != null && !_timerComponent.IsReleased)
        {
            // Subscribed only when the component exists and is not released; _ExitTree undoes this
            // under the same condition.
            _timerComponent.OnTimeout += Timeout;
        }
        TryApplyWallnutHeadDamageStage();
        ConfigureWaterLineVisualLayers(
            "Zombie_duckytube",
            "Zombie_whitewater",
            "Zombie_whitewater2"
        );
    }
    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint())
        {
            return;
        }
        // An apply can fail while the sprite or head is not yet valid, or when SetAtlasReplace
        // refuses, so each update retries.
        if (_appliedWallnutHeadDamageStage != _wallnutHeadDamageStage)
        {
            TryApplyWallnutHeadDamageStage();
        }
        if (!TowerDefenseManager.Instance.IsGameRunning())
        {
            return;
        }
        if (!CanSummon)
        {
            return;
        }
        // Starts the cycle only when no "Spawn" timer is running, so a running timer is never
        // reset. With spawnInterval 10, the first summon comes one interval after the first
        // running update.
        if (_timerComponent != null && !_timerComponent.IsRunning("Spawn"))
        {
            _timerComponent.Run("Spawn", spawnInterval);
        }
    }
    //定时器超时接口
    public void Timeout(string timerName)
    {
        // The component may raise OnTimeout for other timers, so only "Spawn" is handled.
        if (timerName != "Spawn" || !CanSummon)
        {
            return;
        }
        // SpawnZombie can still return without spawning (paused sprite, no authority), but the
        // timer is rearmed below either way.
        SpawnZombie();
        //再次创建新的冷却定时器
        _timerComponent.Run("Spawn", spawnInterval);
    }
    //死亡进入相关
    public override void DieEntered()
    {
        // Stops pending summons before death handling begins.
        _timerComponent?.Stop("Spawn");
        base.DieEntered();
    }
    // Called before the node is removed from the scene tree.
    public override void _ExitTree()
    {
        base._ExitTree();
        // The comparison is false both for a null component and for a released one.
        if (_timerComponent?.IsReleased == false)
        {
            _timerComponent.OnTimeout -= this.Timeout;
        }
    }
    //攻击相关
    public override void AttackEntered()
    {
        base.AttackEntered();
        isAttack = true;
        // With a shield, attacking turns on the outer upper arm filter, and the hand and lower arm
        // as well while the arm is intact.
        if (HasShield())
        {
            sprite.SetFliters(["Zombie_outerarm_upper"], true);
            if (!halfHp)
            {
                sprite.SetFliters(["Zombie_outerarm_hand"
                        , "Zombie_outerarm_lower"], true);
            }
        }
    }
    public override void AttackExited()
    {
        base.AttackExited();
        isAttack = false;
        if (HasShield())
        {
            sprite.SetFliters(["Zombie_outerarm_upper"
                        , "Zombie_outerarm_hand"
                        , "Zombie_outerarm_lower"], false);
        }
    }

    //死亡加速
    public override void DieProcessing(double delta)
    {
        base.DieProcessing(delta);
        // Assigned from timeScale every call, so it does not compound: a timeScale of 1 gives 2
        // each frame.
        sprite.timeScale = timeScale * 2;
    }

    //伤害点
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
                // The head part is created with an X of random -100..100 and a Y of -300, plus a
                // fixed offset of (-25, -30).
                DamagePartCreate(
                new StringName("Head")
                , _zombieSprite.head
                , new Vector2(GD.RandRange(-100, 100), -300)
                , false
                , new Vector2(-25, -30)
                );
                break;
            // Damage points move the head through crack stages 1 and 2.
            case "Damage1":
                SetWallnutHeadDamageStage(WALLNUT_HEAD_DAMAGE_STAGE_ONE);
                break;
            case "Damage2":
                SetWallnutHeadDamageStage(WALLNUT_HEAD_DAMAGE_STAGE_TWO);
                break;
        }
    }
    public override Dictionary ExportVariantSave()
    {
        Dictionary data = base.ExportVariantSave();
        // Saved so the cracked look survives a reload.
        data[WALLNUT_DAMAGE_STAGE_KEY] = _wallnutHeadDamageStage;
        return data;
    }
    public override void ImportVariantSave(Dictionary data)
    {
        base.ImportVariantSave(data);
        int stage = data[WALLNUT_DAMAGE_STAGE_KEY].AsInt32();
        // Goes through the clamp, so a stored 5 becomes 2 and -1 becomes 0.
        SetWallnutHeadDamageStage(stage);
    }
    private void SetWallnutHeadDamageStage(int stage)
    {
        if (stage < WALLNUT_HEAD_DAMAGE_STAGE_NONE)
        {
            stage = WALLNUT_HEAD_DAMAGE_STAGE_NONE;
        }
        if (stage > WALLNUT_HEAD_DAMAGE_STAGE_TWO)
        {
            stage = WALLNUT_HEAD_DAMAGE_STAGE_TWO;
        }
        _wallnutHeadDamageStage = stage;
        TryApplyWallnutHeadDamageStage();
    }
    private bool TryApplyWallnutHeadDamageStage()
    {
        if (!GodotObject.IsInstanceValid(_zombieSprite) || !GodotObject.IsInstanceValid(_zombieSprite.head))
        {
            return false;
        }
        // Stage one and stage two each pick their own replacement path, and any other stage picks
        // string.Empty.
        string cachedPath = _wallnutHeadDamageStage switch
        {
            WALLNUT_HEAD_DAMAGE_STAGE_ONE => WALLNUT_CRACKED_1,
            WALLNUT_HEAD_DAMAGE_STAGE_TWO => WALLNUT_CRACKED_2,
            _ => string.Empty,
        };
        // Skips reapplying when both the stage and the sprite's current replacement already match.
        if (_appliedWallnutHeadDamageStage == _wallnutHeadDamageStage
            && _zombieSprite.head.GetAtlasReplacePath(WALLNUT_BODY_MEDIA) == cachedPath)
        {
            return true;
        }
        // On failure the applied stage stays old, so the next BatchUpdate tries again.
        if (!_zombieSprite.head.SetAtlasReplace(WALLNUT_BODY_MEDIA, cachedPath, true))
        {
            return false;
        }
        // Recorded only after success, which is what ends the retries in BatchUpdate.
        _appliedWallnutHeadDamageStage = _wallnutHeadDamageStage;
        return true;
    }
    public override void ArmorDamagePointReach(string armorName, int stage)
    {
        base.ArmorDamagePointReach(armorName, stage);
        // If armor changes stage mid-attack, the arm filters are reapplied as in AttackEntered.
        if (isAttack && HasShield() && stage > 0)
        {
            sprite.SetFliters(["Zombie_outerarm_upper"], true);
            if (!halfHp)
            {
                sprite.SetFliters(["Zombie_outerarm_hand"
                            , "Zombie_outerarm_lower"], true);
            }
        }
    }
    //生成僵尸
    public override void SpawnZombie()
    {
        // Only the side with gameplay authority creates characters; other peers get them through
        // the host's broadcast below.
        if (!CanSummon || sprite.pause || !TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        var logicalPos = GetLogicalGlobalPosition();
        TowerDefenseCharacter tBaseNormal = TowerDefenseCharacter.CreateCharacter(
            "ZombieNormalWallnut",
            logicalPos,
            gridPos,
            groundHeight,
            this
            );
        if (!GodotObject.IsInstanceValid(tBaseNormal))
        {
            return;
        }
        // The 2.5 rise time here is the same 2.5 sent in the spawn message, so all peers see the
        // same rise.
        tBaseNormal.Rise(2.5, 0, true, true, 150, true);
        TowerDefenseCharacter.InheritSpawnCamp(tBaseNormal, this, true);
        // 联机
        if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
        {
            TowerDefenseControlNew tWorldControl = TowerDefenseManager.CurrentControl;
            if (GodotObject.IsInstanceValid(tWorldControl))
            {
                // The new character is registered under a fresh sync id before the id is sent, so
                // later messages with that id map to it.
                int tSyncId = tWorldControl.GetNextSyncId();
                tWorldControl.RegisterSyncCharacter(tSyncId, tBaseNormal);
                MultiPlayerManager.Instance.SendSpawnCharacterAt(
                    "ZombieNormalWallnut",
                    gridPos.X, gridPos.Y,
                    tSyncId,
                    GetInheritedSpawnHitpointScale(tBaseNormal),
                    GetInheritedSpawnVisualScale(tBaseNormal).X,
                    instance.hypnoses,
                    2.5,
                    true,
                    logicalPos.X,
                    logicalPos.Y);
            }
        }
    }
    public override void DestroySet()
    {
        // Skips when the replacement was already spawned, deathrattles are blocked or suppressed,
        // or this side lacks authority.
        if (_deathSpawned
            || !CanTriggerDeathrattles
            || suppressDeathrattles
            || !TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        // Set before creation, so a failed creation is not retried either.
        _deathSpawned = true;
        var logicalPos = GetLogicalGlobalPosition();
        TowerDefenseZombie gargantuar = TowerDefenseCharacter.CreateCharacter(
            DeathGargantuarPacket,
            logicalPos,
            gridPos,
            groundHeight,
            this
            ) as TowerDefenseZombie;
        if (gargantuar == null)
        {
            return;
        }
        TowerDefenseCharacter.InheritSpawnCamp(gargantuar, this, true);
        // Random rise time between 0.4 and 0.6 seconds. The same value goes to the local Rise and
        // to the network message.
        double riseTime = GD.RandRange(0.4, 0.6);
        gargantuar.Rise(riseTime, 0, true, true, 150, true);
        // 联机
        var currentControl = TowerDefenseManager.CurrentControl;
        if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost
            && GodotObject.IsInstanceValid(currentControl))
        {
            int tSyncId = currentControl.GetNextSyncId();
            currentControl.RegisterSyncCharacter(tSyncId, gargantuar);
            double hitpointScale = GetInheritedSpawnHitpointScale(gargantuar);
            MultiPlayerManager.Instance.SendSpawnCharacterAt(
                DeathGargantuarPacket,
                gridPos.X, gridPos.Y,
                tSyncId,
                hitpointScale,
                GetInheritedSpawnVisualScale(gargantuar).X,
                IsHypnotizedForSpawn,
                riseTime,
                true,
                logicalPos.X,
                logicalPos.Y,
                false,
                groundHeight);
        }
    }

    public override void Purify()
    {
        if (!GodotObject.IsInstanceValid(cell))
        {
            return;
        }
        // Non-host clients only remove the zombie; the plant appears on the host, which publishes
        // it.
        if (Global.IsMultiplayerMode && !MultiPlayerManager.Instance.isHost)
        {
            Destroy(true);
            return;
        }
        TowerDefensePacketConfig tConfig = TowerDefenseManager.GetPacketConfig("PlantWallnutZ");
        // A plant is made only if the cell accepts that packet; the zombie is destroyed either
        // way.
        if (cell.CanPacketPlant(tConfig, false, false, true))
        {
            TowerDefenseCharacter tPlant = tConfig.Plant(gridPos, true);
            tPlant.WakeUp();
            // A hypnotized zombie turns into a hypnotized plant.
            if (instance.hypnoses)
            {
                tPlant.EnsureSpawnHypnosis(true);
            }
            TowerDefenseManager.PublishSpawnedCharacter("PlantWallnutZ", tPlant);
        }
        Destroy(true);
    }
}
