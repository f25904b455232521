/*
 * Zombie that turns into a copy of another zombie once it has walked far enough onto the map.
 * BatchUpdate only checks that some eligible zombie on its own side exists, then stops the zombie
 * and plays the head's "Explode" clip. When that clip finishes, HeadAnimeCompleted picks the
 * eligible zombie with the most hit points, plants one through that zombie's packet at this grid
 * cell, and destroys itself. The copy's charm state and "imitater" shader flag are then set, and
 * the wave's HP counters are raised. The flags over and spawn stop the trigger and the spawn from
 * running twice, and both reset if no target is left.
 */
using Godot;
using System;

[Tool]
public partial class TowerDefenseZombieNormalImitater : TowerDefenseZombie
{
    /// <summary>
    /// Cast of the base sprite, set in _Ready; its head raises the animation event that drives the
    /// spawn.
    /// </summary>
    private ZombieNormalLmitaterSprite _zombieSprite;
    /// <summary>
    /// Set once the "Arm" damage point is reached; after that the hand and lower arm filters are no
    /// longer added.
    /// </summary>
    public bool halfHp;
    public bool isAttack;
    /// <summary>
    /// Latched when the explosion starts so BatchUpdate stops checking; cleared again only if no
    /// target is found at spawn time.
    /// </summary>
    public bool over;
    /// <summary>
    /// Guards HeadAnimeCompleted so the copy is planted at most once per explosion.
    /// </summary>
    public bool spawn;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;
        _zombieSprite = sprite as ZombieNormalLmitaterSprite;

        ConfigureWaterLineVisualLayers("Zombie_duckytube", "Zombie_whitewater", "Zombie_whitewater2");

        // Without this subscription the "Explode" clip would finish with no copy spawned.
        _zombieSprite.head.OnAnimeCompleted += HeadAnimeCompleted;
    }


    //批量计算节点移动
    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint())
            return;
        //这里是游戏开始后执行的代码

        if (over)
            return;
        if (!TowerDefenseManager.Instance.IsGameRunning())
            return;
        if (!inGame)
            return;
        // The trigger point is 50 units left of the ground's right edge: with a right edge of
        // 1000, the explosion starts once X drops below 950.
        if (GetLogicalGlobalPosition().X < TowerDefenseManager.Instance.GetMapGroundRight() - 50)
        {
            // Only the existence of a target matters here; the target actually copied is chosen
            // again by HP when the clip ends, and may differ.
            TowerDefenseCharacter target = FindImitationTarget(true);
            if (!GodotObject.IsInstanceValid(target))
                return;

            over = true;
            // Over and Idle are set before the death check, so a dying zombie stops here without
            // exploding.
            Idle();
            if (die || nearDie)
                return;
            //播放爆开
            _zombieSprite.head.SetAnimation("Explode");
        }
    }

    /// <summary>
    /// A character counts as charmed when its instance is hypnotized or when its camp is PLANT; an
    /// invalid character counts as not charmed.
    /// </summary>
    private static bool IsCharmed(TowerDefenseCharacter character)
    {
        if (!GodotObject.IsInstanceValid(character))
            return false;

        if (GodotObject.IsInstanceValid(character.instance) && character.instance.hypnoses)
            return true;

        return character.camp == TowerDefenseEnum.CHARACTER_CAMP.PLANT;
    }

    /// <summary>
    /// Considers only valid zombies other than this one that have an instance and a config with
    /// canImitate, and that share this zombie's charm state. When this zombie is charmed, it also
    /// skips those immune to hypnosis.
    /// </summary>
    private TowerDefenseCharacter FindImitationTarget(bool firstOnly = false)
    {
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
            return null;

        bool charmed = IsCharmed(this);
        TowerDefenseCharacter bestTarget = null;
        double bestHitPoint = double.NegativeInfinity;

        foreach (Variant zombieVariant in TowerDefenseManager.Instance.GetZombie())
        {
            var zombie = (TowerDefenseCharacter)(GodotObject)zombieVariant;
            if (!GodotObject.IsInstanceValid(zombie) || zombie == this || !GodotObject.IsInstanceValid(zombie.instance))
                continue;
            if (zombie.config == null || !zombie.config.canImitate)
                continue;
            if (IsCharmed(zombie) != charmed)
                continue;
            if (charmed && TowerDefenseCharacterBuffHypnoses.IsImmune(zombie))
                continue;

            if (firstOnly)
                return zombie;

            // Default: highest HP, strictly greater than.
            if (zombie.instance.hitpoints > bestHitPoint)
            {
                bestTarget = zombie;
                bestHitPoint = zombie.instance.hitpoints;
            }
        }

        // Null when no zombie passes the filters or the manager is gone.
        return bestTarget;
    }
    //播放攻击动画
    public override void AttackEntered()
    {
        base.AttackEntered();
        isAttack = true;
        // The filter names depend on the shield state, on halfHp, and on the armor stage.
        if (HasShield())
        {
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" });
            if (!halfHp)
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" });
        }
    }
    //播放行走动画
    public override void AttackExited()
    {
        base.AttackExited();
        isAttack = false;
        if (HasShield())
        {
            // Passes false for the same three arm parts that AttackEntered and
            // ArmorDamagePointReach add.
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper", "Zombie_outerarm_hand", "Zombie_outerarm_lower" }, false);
        }
    }
    public override void DieProcessing(double delta)
    {
        base.DieProcessing(delta);
        // The sprite runs at twice this character's time scale while dying, so a scale of 1 plays
        // the death at 2.
        sprite.timeScale = timeScale * 2;
    }
    public override void DamagePointReach(string damagePointName)
    {
        base.DamagePointReach(damagePointName);
        switch (damagePointName)
        {
            case "Arm":
                halfHp = true;
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" });
                break;
            case "Head":
                // The head is launched with a random horizontal speed between -100 and 100 and an
                // upward speed of 300.
                DamagePartCreate("Head", _zombieSprite.head, new Vector2(GD.RandRange(-100, 100), -300), false, new(-25, -30));
                break;
        }
    }
    public override void ArmorDamagePointReach(string armorName, int stage)
    {
        base.ArmorDamagePointReach(armorName, stage);
        // This matches the filters that AttackEntered sets, but only while attacking and only
        // after the armor has passed stage 0.
        if (isAttack && HasShield())
        {
            if (stage > 0)
            {
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" });
                if (!halfHp)
                    sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" });
            }
        }
    }
    public void HeadAnimeCompleted(string clip)
    {
        switch (clip)
        {
            case "Explode":
                {
                    if (spawn)
                        return;
                    spawn = true;
                    // The target may have died since BatchUpdate saw one, so an empty result sends
                    // the zombie back to walking with the flags cleared.
                    TowerDefenseCharacter targetZombie = FindImitationTarget();
                    if (!GodotObject.IsInstanceValid(targetZombie))
                    {
                        Walk();
                        _zombieSprite.head.SetAnimation("Idle");
                        spawn = false;
                        over = false;
                        break;
                    }
                    if (GodotObject.IsInstanceValid(targetZombie.packet))
                    {
                        // This zombie's own grid position is used, and this instance is passed as
                        // the last argument of Plant.
                        TowerDefenseCharacter zombie = targetZombie.packet.Plant(gridPos, true, false, default, false, false, this);
                        if (!GodotObject.IsInstanceValid(zombie))
                        {
                            CallDeferred("Destroy", true);
                            return;
                        }
                        // The copy takes this zombie's X and the Y of the cell's plant position,
                        // so it appears where the imitator stood.
                        zombie.SetLogicalGlobalPosition(new Vector2(GetLogicalGlobalPosition().X, TowerDefenseManager.GetMapCellPlantPos(gridPos).Y));

                        // Deferred so the spawned plant finishes _Ready (instance/rootState and
                        // bodyCharmOverrideDuringGroup must be initialized) before charm propagation.
                        bool charmed = IsCharmed(this);
                        Callable.From(() =>
                        {
                            if (!GodotObject.IsInstanceValid(zombie))
                                return;
                            ApplyImitationCharm(zombie, charmed);

                            if (GodotObject.IsInstanceValid(TowerDefenseBattleFeatureWave.Instance))
                            {
                                // A third of the copy's total HP goes into both wave counters, so
                                // a total of 900 adds 300 to each.
                                TowerDefenseBattleFeatureWave.Instance.currentHpPointTotal += zombie.GetTotalHitPoint() / 3;
                                TowerDefenseBattleFeatureWave.Instance.currentHpPoint += zombie.GetTotalHitPoint() / 3;
                            }
                        }).CallDeferred();
                    }
                    // The zombie destroys itself whether or not the target had a valid packet.
                    CallDeferred("Destroy", true);
                }

                break;
            default:
                break;
        }
    }

    /// <summary>
    /// When charmed, Hypnoses is retried through deferred calls up to attempt 3, so it can run four
    /// times in all. A retry returns before the shader flag is set, so the flag is set only on
    /// success or after the last attempt.
    /// </summary>
    private void ApplyImitationCharm(TowerDefenseCharacter zombie, bool charmed, int attempt = 0)
    {
        if (!GodotObject.IsInstanceValid(zombie))
            return;

        if (charmed)
        {
            if (!IsCharmed(zombie))
            {
                zombie.Hypnoses();
                // In multiplayer a deferred cached Plant call can return null on some peers.
                // Retry a bounded number of times so charm propagation still converges.
                if (!IsCharmed(zombie) && attempt < 3)
                {
                    int nextAttempt = attempt + 1;
                    Callable.From(() => ApplyImitationCharm(zombie, true, nextAttempt)).CallDeferred();
                    return;
                }
            }
            zombie.SetSpriteGroupShaderParameter("imitater", false);
        }
        else
        {
            // An uncharmed imitator's copy that arrived hypnotized gets Hypnoses called on it,
            // then is marked with the "imitater" shader flag.
            if (GodotObject.IsInstanceValid(zombie.instance) && zombie.instance.hypnoses)
                zombie.Hypnoses();
            zombie.SetSpriteGroupShaderParameter("imitater", true);
        }
    }
    //紫卡-纯扰
    public override void Purify()
    {
        if (!GodotObject.IsInstanceValid(cell))
            return;
        // In multiplayer only the host plants the replacement, while other peers just remove this
        // zombie.
        if (Global.IsMultiplayerMode && !MultiPlayerManager.Instance.isHost)
        {
            Destroy(true);
            return;
        }

        TowerDefensePacketConfig packetConfig = TowerDefenseManager.GetPacketConfig("PlantLmitater");
        if (cell.CanPacketPlant(packetConfig, false, false, true))
        {
            TowerDefenseCharacter character = packetConfig.Plant(
                gridPos,
                true,
                false
            );
            if (!GodotObject.IsInstanceValid(character))
            {
                Destroy(true);
                return;
            }
            character.WakeUp();
            // Carries the zombie's hypnosis over to the planted replacement.
            if (instance.hypnoses)
                character.EnsureSpawnHypnosis(true);
            TowerDefenseManager.PublishSpawnedCharacter("PlantLmitater", character);
        }
        // Runs even when the cell refuses the plant, so purifying always removes this zombie.
        Destroy(true);
    }
}
