/*
 * Runs a zombie that repeatedly summons a "ZombieNormalSunflower" character at its own position
 * while it is alive, and that also drives a produce component configured from the exported fields.
 * _Ready hooks the timer component's timeout to Timeout. BatchUpdate starts the "Spawn" timer
 * whenever it is idle, each timeout spawns and restarts it, and DieEntered stops it. The attack,
 * damage and armor callbacks hide or show arm parts on the sprite depending on the shield and
 * halfHp. Purify swaps the zombie for a planted "PlantSunFlowerZ" where the cell allows one.
 */
using Godot;
using System;

[Tool]
public partial class TowerDefenseZombieNormalSunflowerZ : TowerDefenseZombie
{ 
    [Export]
    public double produceInterval = 10;
    [Export]
    public int sunNum = 25;
    [Export]
    public double spawnInterval = 10;
    public ProduceComponent produceComponent;

    /// <summary>
    /// Gates both starting the timer and spawning, so summoning ends once the zombie is dying, near
    /// death, destroyed or out of the game.
    /// </summary>
    bool CanSummon => inGame && !die && !nearDie && !isDestroy;

    private ZombieNormalSunflowerZSprite _zombieSprite;
    private CharacterTimerComponent _timerComponent;

    /// <summary>
    /// Set when the "Arm" damage point is reached; after that, attack and armor callbacks only
    /// filter the upper arm, not the hand and lower arm.
    /// </summary>
    public bool halfHp;
    public bool isAttack;
    public override void _Ready()
    {
        base._Ready();
        // Under [Tool] this also runs in the editor, where the runtime components are not fetched.
        if (Engine.IsEditorHint())
            return;
        produceComponent = componentManager.GetRuntime<ProduceComponent>();
        _timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
        // Subscribes only to a live timer; _ExitTree repeats this check before unsubscribing.
        if (_timerComponent != null && !_timerComponent.IsReleased)
            _timerComponent.OnTimeout += Timeout;
        _zombieSprite = sprite as ZombieNormalSunflowerZSprite;
        // Copies the exported values into the component, narrowing the interval to float.
        produceComponent.produceInterval = (float)produceInterval;
        produceComponent.num = sunNum;
        ConfigureWaterLineVisualLayers("Zombie_duckytube", "Zombie_whitewater", "Zombie_whitewater2");
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint())
            return;
        if (!TowerDefenseManager.Instance.IsGameRunning())
            return;
        if (!CanSummon)
            return;
        // Starting only an idle timer keeps it from being reset every frame, so with the default
        // the first spawn comes 10 seconds after summoning becomes possible.
        if (_timerComponent != null && !_timerComponent.IsRunning("Spawn"))
        {
            _timerComponent.Run("Spawn", spawnInterval);
        }
    }

    public void Timeout(string timerName)
    {
        // The timer component may carry other named timers, so only "Spawn" is handled here.
        if (timerName != "Spawn" || !CanSummon)
            return;
        SpawnZombie();
        _timerComponent.Run("Spawn", spawnInterval);
    }

    //死亡
    public override void DieEntered()
    {
        // Stops the pending spawn so no summon fires during the death state.
        _timerComponent?.Stop("Spawn");
        base.DieEntered();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_timerComponent?.IsReleased == false)
            _timerComponent.OnTimeout -= Timeout;
    }

    //攻击状态
    public override void AttackEntered()
    {
        base.AttackEntered();
        isAttack = true;
        if (HasShield())
        {
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
            if (!halfHp)
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" }, true);
        }
    }

    //退出攻击状态
    public override void AttackExited()
    {
        base.AttackExited();
        isAttack = false;
        if (HasShield())
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper", "Zombie_outerarm_hand", "Zombie_outerarm_lower" }, false);
    }

    public override void DieProcessing(double delta)
    {
        base.DieProcessing(delta);
        // Plays the death animation at double speed, for example a timeScale of 1 becomes 2.
        sprite.timeScale = timeScale * 2;
    }

    //伤害点触达(用于换图)
    public override void DamagePointReach(string damagePointName)
    {
        base.DamagePointReach(damagePointName);
        switch (damagePointName)
        {
            case "Arm":
                halfHp = true;
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
                break;
                case "Head":
                // The head flies off with a random sideways speed between -100 and 100 and an
                // upward -300, and sun production stops.
                DamagePartCreate("Head", _zombieSprite.head, new Vector2(GD.RandRange(-100, 100), -300), false, new Vector2(-25, -30));
                produceComponent?.SetAlive(false);
                break;
        }
    }

    //护甲伤害点触达
    public override void ArmorDamagePointReach(string armorName, int stage)
    {
        base.ArmorDamagePointReach(armorName, stage);
        // Reapplies the AttackEntered filters when an armor stage above zero is reached
        // mid-attack.
        if (isAttack && HasShield() && stage > 0)
        {
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
            if (!halfHp)
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" }, true);
        }
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        // A hypnotized zombie produces "Sun"; otherwise it produces "BrainSun".
        if (produceComponent?.IsReleased == false) produceComponent.produceType = instance.hypnoses ? "Sun" : "BrainSun";
    }

    //剩余时间触达
    public override void SpawnZombie()
    {
        // Also skips spawning while the sprite is paused or without gameplay authority.
        if (!CanSummon || sprite.pause || !TowerDefenseManager.HasGameplayAuthority)
            return;
        Vector2 pos = GetLogicalGlobalPosition();
        var zombie = TowerDefenseCharacter.CreateCharacter("ZombieNormalSunflower", pos, gridPos, groundHeight, this);
        if (!GodotObject.IsInstanceValid(zombie))
            return;
        zombie.Rise(2.5, 0, true, true, 150, true);
        TowerDefenseCharacter.InheritSpawnCamp(zombie, this, true);

        // The host registers a sync id and sends the same name, grid, scales, hypnosis flag and
        // 2.5 rise time, so clients build a matching character.
        if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
        {
            var control = TowerDefenseManager.CurrentControl;
            if (GodotObject.IsInstanceValid(control))
            {
                int syncId = control.GetNextSyncId();
                control.RegisterSyncCharacter(syncId, zombie);
                MultiPlayerManager.Instance.SendSpawnCharacterAt(
                    "ZombieNormalSunflower", gridPos.X, gridPos.Y, syncId,
                    GetInheritedSpawnHitpointScale(zombie), GetInheritedSpawnVisualScale(zombie).X,
                    instance.hypnoses, 2.5, true, pos.X, pos.Y);
            }
        }
    }

    public override void Purify()
    {
        if (!GodotObject.IsInstanceValid(cell))
            return;
        // Non-host clients only remove the zombie and leave the planting to the host.
        if (Global.IsMultiplayerMode && !MultiPlayerManager.Instance.isHost)
        {
            Destroy(true);
            return;
        }
        var pkg = TowerDefenseManager.GetPacketConfig("PlantSunFlowerZ");
        // Plants only if the cell accepts the packet; the zombie is destroyed either way.
        if (cell.CanPacketPlant(pkg))
        {
            TowerDefenseCharacter plantsVsZombiesPlant = pkg.Plant(gridPos, true);
            plantsVsZombiesPlant.WakeUp();
            if (instance.hypnoses)
            {
                plantsVsZombiesPlant.EnsureSpawnHypnosis();
            }
            TowerDefenseManager.PublishSpawnedCharacter("PlantSunFlowerZ", plantsVsZombiesPlant, false, 0, false, "", null);
        }
        Destroy(true);
    }

}
