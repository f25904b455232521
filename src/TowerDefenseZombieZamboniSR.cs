/*
 * Drives the zamboni zombie leftward across its row, laying ice, crushing what it touches and
 * slowing as it takes damage. WalkProcessing runs each walk tick, and a crush sets _crushDelay,
 * which skips the next ticks. BurstWheel sets _wheelBurst before dealing lethal damage, so
 * HitpointsEmpty leaves the explosion to AnimeCompleted on the Wheelie1 clip. The speed, crush
 * delay and burst flag are saved and restored together.
 */
using Godot;
using Godot.Collections;

// 冰车僵尸:行进时铺设冰面,碾压接触到的目标,受损后减速冒烟,死亡时爆炸。
[Tool]
[GlobalClass]
public partial class TowerDefenseZombieZamboniSR : TowerDefenseZombie
{
    // 爆炸特效场景,首次访问时从资源路径加载。
    private static PackedScene _steelExplosion;
    /// <summary>
    /// The scene is loaded on first use and then shared by every instance through the static field.
    /// </summary>
    private PackedScene SteelExplosionScene => _steelExplosion ?? (_steelExplosion = GD.Load<PackedScene>("uid://blyefyj1ukvn5"));

    
    // 冰车烟雾粒子
    private GpuParticles2D _zamboniSmoke;
    // 冰面逻辑位置锚点。
    private Marker2D _iceCapMarker;
    // 冰车行进声已播放标记,避免重复播放。
    private bool _audioPlay;

    // 移动速度。
    public double speed = 30;
    // 碾压后的停顿时间,期间不移动。
    private double _crushDelay = 0.0;
    // 爆胎死亡标记。
    private bool _wheelBurst = false;

    public override void _Ready()
    {
        base._Ready();
        // In the editor these node fields stay null.
        if (Engine.IsEditorHint()) return;
        _zamboniSmoke = GetNode<GpuParticles2D>("%ZamboniSmoke");
        _iceCapMarker = GetNode<Marker2D>("%IceCapMarker");
    }

    // 冰车移动:碾压停顿、前进、铺设冰面、碾压判定与残血减速。
    public override void WalkProcessing(double delta)
    {
        // The pause counts down in scaled time and returns early, so no movement, ice or crush
        // happens until it expires.
        if (_crushDelay > 0)
        {
            _crushDelay -= delta * timeScale;
            return;
        }
        // Movement below multiplies by sprite.timeScale, so this also halves ground speed.
        sprite.timeScale = timeScale * 0.5f;
        // Replicas return here, so they never move, lay ice or crush.
        if (IsRemoteNetworkReplica)
            return;
        if (!sprite.pause)
        {
            // Off the map's right edge it moves twice as fast. With speed 30, timeScale 1 and unit
            // scales, that is 30 per second off the map and 15 on it. playBack reverses the
            // direction.
            if (GlobalPositionX > TowerDefenseManager.Instance.GetMapGroundRight())
            {
                GlobalPositionX -= (float)(speed * delta * sprite.timeScale * transformPoint.Scale.X * Scale.X * 2 * (sprite.playBack ? -1 : 1));
            }
            else
            {
                GlobalPositionX -= (float)(speed * delta * sprite.timeScale * transformPoint.Scale.X * Scale.X * (sprite.playBack ? -1 : 1));
            }
                
        }
        // The loop sound starts once, on crossing onto the ground.
        if (!_audioPlay && GlobalPositionX < TowerDefenseManager.Instance.GetMapGroundRight())
        {
            AudioManager.Instance.AudioPlay("Zamboni", AudioManagerEnum.TYPE.SFX, 0f, true);
            _audioPlay = true;
        }
        
        // Each tick reports the marker's logical position as the ice cap for row gridPos.Y, unless
        // the zombie is hypnotized.
        if (!instance.hypnoses)
            TowerDefenseManager.Instance.SetIceCapPos(gridPos.Y, GetLogicalGlobalPosition(_iceCapMarker));
        if (attackComponent.CanAttack())
        {
            // A contact spike, when one is found, replaces the current target.
            attackComponent.target = attackComponent.GetContactSpike(attackComponent.target) ?? attackComponent.target;
            CrushContact();
        }
        // 残血 20%:减速 + 震动。
        if (instance.hitpoints < (config.hitpoints + config.hitpointsNearDeath) * 0.2)
        {
            // Speed drops by 1 per second of delta and stops changing once it is 5 or less. The
            // check applies below 20% of max health, for example under 270 when the configured
            // total is 1350.
            if (speed > 5)
            {
                speed -= delta * 1;
            }
            ((ZombieZamboniSprite)sprite).shake = true;
        }
    }

    // 碾压接触:特定体质的目标造成刺伤并使冰车爆胎,否则碾压目标;随后短暂停顿。
    private void CrushContact()
    {
        var crushTarget = attackComponent.target;
        // On an early return no pause is set, so the next tick proceeds normally.
        if (!GodotObject.IsInstanceValid(crushTarget) || crushTarget.IsEffectImmune || !CanTarget(crushTarget))
            return;
        if ((crushTarget.instance.physiqueTypeFlags & CharacterPhysiqueType.Armor) != 0)
        {
            // Spike damage applies only when spikeHurt is non-negative, but an armored target
            // bursts the wheel either way.
            if (crushTarget.instance.spikeHurt >= 0)
                attackComponent.HurtContactSpike(crushTarget, crushTarget.instance.spikeHurt);
            BurstWheel();
        }
        else
        {
            attackComponent.SmashCurrentTarget(((TowerDefenseZombieConfig)config).smashAttack);
        }
        _crushDelay = 0.12;
    }

    // 爆胎:标记后以高额伤害强制进入死亡流程。
    public override void BurstWheel()
    {
        if (!TowerDefenseManager.HasGameplayAuthority || IsDie() || IsEffectImmune)
            return;
        _wheelBurst = true;
        // If the hit does not kill, the flag is cleared so a later death takes the normal path.
        Hurt(1000, true, default, true);
        if (!IsDie())
            _wheelBurst = false;
    }

    // 血量归零:爆胎时不处理;无爆炸则播特效销毁,有爆炸则暂停帧动画。
    public override void HitpointsEmpty()
    {
        base.HitpointsEmpty();
        // Burst deaths leave the explosion to the Wheelie1 branch in AnimeCompleted.
        if (_wheelBurst)
            return;
        if (!isExplode)
        {
            CreateEffect();
            Destroy();
            return;
        }
        spritePause = true;
    }
    // DamagePoint2/3 命中:进一步减速,第三点时冒烟。
    public override void DamagePointReach(string damangePointName)
    {
        base.DamagePointReach(damangePointName);
        switch (damangePointName)
        {
            case "DamagePoint2":
                // For example, 30 drops to 25 here, then to about 16.7 at DamagePoint3.
                speed /=  1.2d;
                break;
            case "DamagePoint3":
                speed /=  1.5d;
                _zamboniSmoke.Visible = true;
                break;
        }

    }
    // 动画完成:爆胎死亡的 Wheelie1 以及 Wheelie/Wheelie2 结束时播放爆炸特效。
    public override void AnimeCompleted(string clip)
    {
        // Replicas play the explosion on a Wheelie1 death whatever the flag says. Clearing the
        // flag stops it firing twice.
        if (clip == "Wheelie1" && die && (_wheelBurst || IsRemoteNetworkReplica))
        {
            _wheelBurst = false;
            CreateEffect();
        }
        base.AnimeCompleted(clip);
        switch (clip)
        {
            case "Wheelie":
            case "Wheelie2":

                CreateEffect();
                break;
        }
    }

    // 爆炸特效:音效 + 屏幕震动 + 生成爆炸特效。
    public void CreateEffect()
    {
        AudioManager.Instance.AudioPlay("ZamboniExplosion", AudioManagerEnum.TYPE.SFX, 0f, true);
        ViewManager.Instance.CameraShake(new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1)), 5f, 0.05, 4);
        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        Vector2 effectPos = GetLogicalGlobalPosition();
        // If the fast path fails, one-shot particles are built at the same logical position under
        // the character node.
        if (!TowerDefenseManager.TryCreateEffectSceneOnceFast(SteelExplosionScene, characterNode, gridPos, effectPos))
        {
            TowerDefenseEffectParticlesOnce particles = TowerDefenseManager.CreateEffectParticlesOnce(SteelExplosionScene, gridPos);
            particles.GlobalPosition = effectPos;
            characterNode.AddChild(particles);
        }
    }
    // 保存冰车运动状态:速度、碾压延迟、爆胎标记。
    public override Dictionary ExportVariantSave()
    {
        return new Dictionary
        {
            { "speed", speed },
            { "crushDelay", _crushDelay },
            { "wheelBurst", _wheelBurst },
        };
    }
    // 读取冰车运动状态。
    public override void ImportVariantSave(Dictionary data)
    {
        // The defaults match the field initializers.
        speed = (double)data.GetValueOrDefault("speed", 30.0);
        _crushDelay = (double)data.GetValueOrDefault("crushDelay", 0.0);
        _wheelBurst = (bool)data.GetValueOrDefault("wheelBurst", false);
    }

    /// <summary>逻辑全局位置的 X 坐标读写。</summary>
    private float GlobalPositionX
    {
        // Reads and writes the logical position, and the setter keeps the Y value.
        get => GetLogicalGlobalPosition().X;
        set
        {
            var position = GetLogicalGlobalPosition();
            position.X = value;
            SetLogicalGlobalPosition(position);
        }
    }
}
