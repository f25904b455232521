/*
 * Adds a timed summon to the inherited hypnosis behaviour. On the authoritative side, BatchUpdate
 * adds up scaled time, and every 25 seconds it sets the summoning flag, which starts the
 * "Shooting" clip. When that clip fires its "spawn" event, the summon counter goes up, the flag
 * clears and the plant's DancingComponent spawns a dancer. Zombies hypnotised onto this plant's
 * side also spawn one dancer, through a temporary DancingComponent. Saves and network sync both
 * carry the flag and the counter, and peers replay the summon presentation when they see the
 * counter rise.
 */
using Godot;

/// <summary>
/// 迪斯科蘑菇：蹦迪召唤一名支援者，同时继承魅惑菇效果。
/// 默认 25 秒一次蹦迪（可在美术动画事件里细调 spawn 时机）。
/// 作为 <see cref="TowerDefensePlantHypnoShroom"/> 的子类：继承魅惑，被魅惑成己方的僵尸也会召唤一名支援者。
/// </summary>
[Tool]
public partial class TowerDefensePlantHypnoShroomDisco : TowerDefensePlantHypnoShroom
{
    const string SummonClip = "Shooting"; // 蹦迪动画所在的动画分组
    const string SummonEvent = "spawn";   // 动画轨道事件名（释放支援者），可在编辑器里移动关键帧
    const double SummonInterval = 25;     // 蹦迪间隔（秒）

    [Export] public DancingComponentDefinition copySummonDefinition;

    [Export]
    public string dancerPacketName
    {
        get => _dancerPacketName;
        set
        {
            // Null is stored as an empty string. The value is also pushed into an existing
            // DancingComponent, so changing it after _Ready still takes effect.
            _dancerPacketName = value ?? "";
            if (Godot.GodotObject.IsInstanceValid(componentManager))
            {
                var dancing = componentManager.GetRuntime<DancingComponent>();
                if (dancing != null)
                {
                    dancing.dancerPacketName = _dancerPacketName;
                }
            }
        }
    }

    double _summonTime;        // 蹦迪计时
    bool _summoning;           // 正在播蹦迪动画（等待动画事件里的 spawn 表现召唤）
    /// <summary>
    /// Only SetSummoning increments this, so the network revision changes exactly when the
    /// summoning flag flips.
    /// </summary>
    int _revision;
    int _completedSummons;
    /// <summary>
    /// Stays false until the first network import. That first import restores the summon
    /// presentation instead of replaying its animation.
    /// </summary>
    bool _receivedSummonState;
    string _dancerPacketName = "";

    public override void _Ready()
    {
        base._Ready();
        if (!CachedEditorHint)
        {
            var dancing = componentManager?.GetRuntime<DancingComponent>();
            if (dancing != null)
            {
                dancing.dancerPacketName = _dancerPacketName;
            }
        }
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || over) return;
        // Time is added before the summoning check, so the timer keeps running during the dance
        // and the interval is measured between triggers.
        _summonTime += delta * GetTimerTimeScale();
        if (_summoning)
        {
            // Re-requests the clip if something else replaced it while a summon is still pending.
            if (sprite.clip != SummonClip)
                PlayIdleActionAnimation(SummonClip, loopIdle: "Idle");
            return;
        }
        if (_summonTime < SummonInterval) return;
        // Subtracting keeps any overshoot: 25.3 seconds leaves 0.3 toward the next summon instead
        // of dropping it.
        _summonTime -= SummonInterval;
        SetSummoning(true);
    }

    public override void IdleEntered()
    {
        base.IdleEntered();
        if (_summoning && sprite.clip != SummonClip)
            PlayIdleActionAnimation(SummonClip, loopIdle: "Idle");
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        if (sprite.clip == SummonClip)
        {
            // Freezes the summon clip, with a time scale of 0, while the ability cannot run.
            sprite.timeScale = CanRunAbility() ? GetTimerTimeScale() : 0;
        }
    }

    protected internal override void OnSleepStateChanged()
    {
        base.OnSleepStateChanged();
        if (instance.sleep)
        {
            // 进入睡眠时不保留挂起的召唤请求。
            SetSummoning(false);
        }
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        // A "spawn" event only counts while a summon is pending, so repeated events after the flag
        // clears spawn nothing.
        if (command != SummonEvent || !_summoning || !TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
        _completedSummons++;
        SetSummoning(false);
        var dancing = componentManager.GetRuntime<DancingComponent>();
        dancing?.SpawnDancer();
        dancing?.PlaySummonPresentation();
    }

    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || character is not TowerDefenseZombie || !GodotObject.IsInstanceValid(character) || !CanTarget(character)) return;
        base.AttackDeal(character, type, num);
    }

    protected override void HypnotizeEater(TowerDefenseCharacter eater)
    {
        var previousCamp = eater.camp;
        base.HypnotizeEater(eater);
        // Continues only if the base call actually moved the eater into this plant's camp and the
        // eater still has a valid packet.
        if (eater.camp == previousCamp || eater.camp != camp || !GodotObject.IsInstanceValid(eater.packet)) return;
        // The component from copySummonDefinition exists only for this single spawn. The finally
        // block removes it even if SpawnDancer throws.
        if (eater.componentManager.AddRuntimeComponent(copySummonDefinition) is not DancingComponent dance) return;
        try
        {
            dance.SpawnDancer(EconomyOwnerAccountId, componentManager.GetRuntime<DancingComponent>());
        }
        finally
        {
            eater.componentManager.RemoveRuntimeComponent(dance);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        Godot.Collections.Dictionary data = base.ExportVariantSave();
        data["summonTime"] = _summonTime;
        data["summoning"] = _summoning;
        data["completedSummons"] = _completedSummons;
        return data;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        base.ImportVariantSave(data);
        _summonTime = data.GetValueOrDefault("summonTime", 0d).AsDouble();
        _completedSummons = data.GetValueOrDefault("completedSummons", 0).AsInt32();
        // After loading a game that had already summoned, the presentation is restored without
        // replaying it.
        if (_completedSummons > 0)
        {
            componentManager.GetRuntime<DancingComponent>()?.RestoreSummonPresentation();
        }
        // Passing true here starts the summon clip again, so a pending summon resumes after
        // loading.
        SetSummoning(data.GetValueOrDefault("summoning", false).AsBool());
    }

    public override int GetNetworkSpecialStateRevision() => _revision;

    public override Godot.Collections.Dictionary ExportNetworkSpecialState() => new()
    {
        ["summoning"] = _summoning,
        ["completedSummons"] = _completedSummons
    };

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        int completedSummons = data.GetValueOrDefault("completedSummons", _completedSummons).AsInt32();
        // Only a higher count triggers presentation. For example, a local count of 2 and a
        // received count of 3 plays it, while stale or equal counts are ignored.
        if (completedSummons > _completedSummons)
        {
            _completedSummons = completedSummons;
            var dancing = componentManager.GetRuntime<DancingComponent>();
            if (_receivedSummonState)
            {
                dancing?.PlaySummonPresentation();
            }
            else
            {
                dancing?.RestoreSummonPresentation();
            }
        }
        _receivedSummonState = true;
        SetSummoning(data.GetValueOrDefault("summoning", false).AsBool());
    }

    void SetSummoning(bool active)
    {
        // Repeated calls with the same value do nothing, which keeps the revision from bumping and
        // the clip from restarting.
        if (_summoning == active) return;
        _summoning = active;
        _revision++;
        if (active) PlayIdleActionAnimation(SummonClip, loopIdle: "Idle");
    }
}
