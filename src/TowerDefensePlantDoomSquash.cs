/*
 * Runs a one-shot squash plant through a state machine, and acts only with gameplay authority.
 * While it waits, each idle tick sends it down one of three paths: to wake up if it ever slept in
 * game, to jump if the squash component starts a contact jump, or else to explode in place.
 * Entering the Explode, Question, Angry or WakeUp state plays that clip, and AnimeCompleted moves
 * the plant on when that clip finishes. A jump landing either hits the targets under it or turns
 * to Question, and every path ends in a single Detonate. The stage and sleep flag are saved and
 * synced, and a restored stage is applied on the next idle tick.
 */
using System.Linq;
using Godot;
using Godot.Collections;

/// <summary>
/// TowerDefensePlant 的 TowerDefensePlantDoomSquash 实现类,提供 Jump Explode Question Angry WakeUp Finished 等行为方法。
/// </summary>
[Tool]
public partial class TowerDefensePlantDoomSquash : TowerDefensePlant
{
    /// <summary>
    /// Together with IdleStateId and the empty string, these count as waiting in IsWaiting.
    /// </summary>
    private const string PlantStateId = "plant.plant";
    private const string IdleStateId = "character.idle";
    private const string StageIdle = "plant.doomsquash.idle";
    private const string StageJumping = "plant.doomsquash.jumping";
    private const string StageExplode = "plant.doomsquash.explode";
    private const string StageQuestion = "plant.doomsquash.question";
    private const string StageAngry = "plant.doomsquash.angry";
    private const string StageWakeUp = "plant.doomsquash.wake_up";
    private const string StageFinished = "plant.doomsquash.finished";

    /// <summary>
    /// These are looked up in _Ready and their Entered handlers are removed again in _ExitTree.
    /// </summary>
    private StateHandle _explodeState;
    private StateHandle _questionState;
    private StateHandle _angryState;
    private StateHandle _wakeUpState;
    private SquashComponent _squash;
    private Tween _redTintTween;
    private const double RedTintDuration = 0.7d;
    private static readonly Color RedTintColor = new(1f, 0.28f, 0.28f, 1f);
    /// <summary>
    /// Set once forced sleep is seen in game and never cleared here, so later idle ticks take the
    /// wake-up path instead of jumping.
    /// </summary>
    private bool _slept;
    /// <summary>
    /// Makes Detonate run at most once, even if a landing and an animation callback both try to end
    /// the plant.
    /// </summary>
    private bool _detonated;
    /// <summary>
    /// Holds the clip last started by PlayStage; AnimeCompleted ignores any clip that does not
    /// match it, and Detonate clears it.
    /// </summary>
    private string _playingStage = "";
    /// <summary>
    /// Filled by ImportVariantSave and used up by the next IdleProcessing call.
    /// </summary>
    private string _pendingRestoreStage = "";

    /// <summary>
    /// With no current state handle the stage is the empty string, which IsWaiting treats as
    /// waiting.
    /// </summary>
    private string Stage => CurrentStateHandle?.StableId ?? "";
    private bool IsWaiting => Stage is PlantStateId or StageIdle or IdleStateId or "";

    /// <summary>
    /// 处理植物强制休眠状态变化后的额外逻辑,记录在场内曾进入休眠。
    /// </summary>
    protected internal override void OnSleepStateChanged()
    {
        base.OnSleepStateChanged();
        if (inGame && IsSleep())
            _slept = true;
    }

    /// <summary>
    /// 获取各阶段状态与压扁组件,并连接运行期事件。
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        // In the editor no handles are fetched, so the null checks in _ExitTree skip every
        // unsubscription.
        if (Engine.IsEditorHint())
            return;
        _explodeState = StateMachine?.GetStateById(StageExplode);
        _questionState = StateMachine?.GetStateById(StageQuestion);
        _angryState = StateMachine?.GetStateById(StageAngry);
        _wakeUpState = StateMachine?.GetStateById(StageWakeUp);
        if (_explodeState != null)
            _explodeState.Entered += ExplodeEntered;
        if (_questionState != null)
            _questionState.Entered += QuestionEntered;
        if (_angryState != null)
            _angryState.Entered += AngryEntered;
        if (_wakeUpState != null)
            _wakeUpState.Entered += WakeUpEntered;
        // Without a SquashComponent no landing callback is wired, and IdleProcessing always falls
        // through to ToExplode.
        _squash = componentManager?.GetRuntime<SquashComponent>();
        if (_squash != null)
            _squash.OnLandingHandled += ResolveSquashLanding;
    }

    public override void _ExitTree()
    {
        _redTintTween?.Kill();
        _redTintTween = null;
        if (_explodeState != null)
            _explodeState.Entered -= ExplodeEntered;
        if (_questionState != null)
            _questionState.Entered -= QuestionEntered;
        if (_angryState != null)
            _angryState.Entered -= AngryEntered;
        if (_wakeUpState != null)
            _wakeUpState.Entered -= WakeUpEntered;
        if (_squash != null)
        {
            _squash.OnLandingHandled -= ResolveSquashLanding;
            _squash = null;
        }

        base._ExitTree();
    }

    private void ExplodeEntered() => PlayStage("Explode");

    private void QuestionEntered() => PlayStage("Question");

    private void AngryEntered() => PlayStage("Angry");

    private void WakeUpEntered() => PlayStage("WakeUp");

    private void PlayStage(string clip)
    {
        _playingStage = clip;
        // The plant is made invincible as soon as any stage animation starts.
        instance.invincible = true;
        sprite.timeScale = timeScale;
        sprite.SetAnimation(clip, false, 0d);
        if (clip == "Angry" || clip == "WakeUp")
            StartRedTint();
    }

    /// <summary>
    /// 将植物显示实例变红,只作用于本地显示,不写入逻辑坐标、仇恨或引擎配置。
    /// </summary>
    private void StartRedTint()
    {
        // transformPoint may already be freed, and in that case no tint is applied.
        if (!GodotObject.IsInstanceValid(transformPoint))
            return;
        _redTintTween?.Kill();
        // The color is reset to white first so that a tint cut off halfway still restarts from
        // full color, then fades to RedTintColor over 0.7 seconds.
        transformPoint.Modulate = Colors.White;
        _redTintTween = CreateTween();
        _redTintTween.TweenProperty(transformPoint, "modulate", RedTintColor, RedTintDuration);
    }

    /// <summary>
    /// 执行待机处理逻辑,在不依赖渲染帧的情况下判断是否达成触发条件。
    /// </summary>
    /// <param name="delta">delta 参与该次判断或数值推进。</param>
    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        // A pending restore uses up the whole tick before any trigger check runs, and no event is
        // sent if the state machine is already in the restored stage.
        if (_pendingRestoreStage.Length > 0)
        {
            var restored = _pendingRestoreStage;
            _pendingRestoreStage = "";
            if (Stage != restored)
                SendStateEvent(RestoreEvent(restored));
            return;
        }

        // A trigger needs authority, a waiting stage, presence in game and on the battlefield, a
        // live and not-running component, no sleep and no ability to sleep, and a running game.
        if (!TowerDefenseManager.HasGameplayAuthority ||
            !IsWaiting ||
            !inGame ||
            !IsInsideComponentBattlefield ||
            !componentAlive ||
            componentRunning ||
            IsSleep() ||
            CanSleep() ||
            !TowerDefenseManager.Instance.IsGameRunning())
            return;
        // Once it has slept, the plant takes the WakeUp clip, which ends in Detonate(true, false):
        // it is angry but makes no crater decision.
        if (_slept)
        {
            SendStateEvent("ToWakeUp");
            return;
        }

        // If no contact jump can start, the plant explodes where it stands.
        if (_squash != null && _squash.TryStartContactJump())
            SendStateEvent("ToJump");
        else
            SendStateEvent("ToExplode");
    }

    private static string RestoreEvent(string stage)
    {
        // Any stage not listed, such as the idle or finished stage names, is restored as
        // ToExplode.
        return stage switch
        {
            StageJumping => "ToRestoreJumping",
            StageExplode => "ToRestoreExplode",
            StageQuestion => "ToRestoreQuestion",
            StageAngry => "ToRestoreAngry",
            StageWakeUp => "ToRestoreWakeUp",
            _ => "ToExplode"
        };
    }

    private void ResolveSquashLanding()
    {
        // Landings reported outside the jumping stage are ignored.
        if (Stage != StageJumping || !TowerDefenseManager.HasGameplayAuthority)
            return;
        var logicalCenter = GetLogicalGlobalPosition();
        var manager = TowerDefenseManager.Instance;
        var size = manager.GetMapGridSize();
        // The search box is one map grid cell centered on the logical center; for example, size
        // (80,100) at (400,300) gives a box with its corner at (360,250).
        var targets = manager.GetCharacterTargetFromRectList(this, new Rect2(logicalCenter - size / 2f, size), true, true, true)
            .Where(target => !target.isDestroy).ToArray();
        // When nothing is hit, the chain goes Question, then Angry, then Detonate(true, true).
        if (targets.Length == 0)
        {
            SendStateEvent("ToQuestion");
            return;
        }
        var squashEvents = componentManager.GetRuntime<SquashComponent>().eventList;
        foreach (var target in targets)
        {
            // Only isDestroy was filtered above, so each target is checked again for validity,
            // death and whether it can be targeted.
            if (!GodotObject.IsInstanceValid(target) || target.IsDie() || !CanTarget(target))
                continue;
            foreach (var squashEvent in squashEvents)
                squashEvent.Execute(logicalCenter, target);
        }

        // A successful landing detonates without anger but with the crater check.
        Detonate(false, true);
    }

    /// <summary>
    /// 处理动画播放完成的回调,把非循环动画推进到下一个播放阶段。
    /// </summary>
    /// <param name="clip">clip 参与该次判断或数值推进。</param>
    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        // Only a live, authoritative plant acts, and only on the clip it started itself.
        if (!TowerDefenseManager.HasGameplayAuthority || isDestroy || die ||
            _playingStage.Length == 0 || clip != _playingStage)
            return;
        switch (clip)
        {
            case "Question":
                SendStateEvent("ToAngry");
                break;
            case "Angry":
                Detonate(true, true);
                break;
            case "WakeUp":
                Detonate(true, false);
                break;
            case "Explode":
                Detonate(false, false);
                break;
        }
    }

    /// <summary>
    /// 结算爆炸:愤怒时附加红热增益并改用 Jala 伤害类型,落地时按当前格子决定是否生成弹坑,随后触发爆炸组件并销毁自身。
    /// </summary>
    private void Detonate(bool angry, bool landed)
    {
        if (_detonated)
            return;
        _detonated = true;
        _playingStage = "";
        // The state moves to finished before the explosion, so the stage exported from here on is
        // the finished stage.
        if (Stage != StageFinished)
            SendStateEvent("ToFinished");
        var explode = componentManager.GetRuntime<ExplodeComponent>();
        if (angry)
        {
            // Inserting at index 0 shifts the existing events by one, so index 1 below is the
            // event that was first before the insert; the cast needs it to be an explode-hurt
            // event.
            explode.explodeEvent.Insert(0, new TowerDefenseCharacterEventAddBuff
            {
                buffList = [new TowerDefenseCharacterBuffRedHeat { time = 15d }]
            });
            ((TowerDefenseCharacterEventExplodeHurt)explode.explodeEvent[1]).type = "Jala";
        }

        if (landed)
        {
            // The plant leaves its old cell, and the cell is then looked up again from gridPos.
            if (GodotObject.IsInstanceValid(cell))
                cell.RemoveCharacter(this);
            cell = TowerDefenseManager.GetMapCell(gridPos);
            // A crater is made only if the cell is valid and holds no other live plant.
            explode.craterCreateUse = GodotObject.IsInstanceValid(cell) && !cell
                .GetCharacterListSave(true).Any(plant => GodotObject.IsInstanceValid(plant) && plant is TowerDefensePlant
                    && !ReferenceEquals(plant, this) && !plant.isDestroy);
        }

        explode.Explode();
        // Destroy is skipped if the explosion has already destroyed the plant.
        if (!isDestroy)
            Destroy(true);
    }

    /// <summary>
    /// 导出当前状态并生成可写入残局存档的 Godot 字典。
    /// </summary>
    /// <returns>返回处理后的 Godot 字典。</returns>
    public override Dictionary ExportVariantSave()
        => new()
        {
            ["stage"] = Stage,
            ["slept"] = _slept
        };

    /// <summary>
    /// 从 Godot 存档字典中恢复当前状态。
    /// </summary>
    /// <param name="data">data 参与该次判断或数值推进。</param>
    public override void ImportVariantSave(Dictionary data)
    {
        // Only the stage to restore is recorded here; the state event is sent on the next idle
        // tick.
        _pendingRestoreStage = data.GetValueOrDefault("stage", "").AsString();
        _slept = data.GetValueOrDefault("slept", false).AsBool();
    }

    /// <summary>
    /// 把当前状态编码为联机同步数据。
    /// </summary>
    public override Dictionary ExportNetworkSpecialState() => ExportVariantSave();

    /// <summary>
    /// 从联机快照恢复状态。
    /// </summary>
    /// <param name="data">状态字典。</param>
    public override void ImportNetworkSpecialState(Dictionary data) => ImportVariantSave(data);

    /// <summary>
    /// 生成公开 Logical 状态的启发式变化识别值。
    /// </summary>
    public override int GetNetworkSpecialStateRevision() => Stage switch
    {
        StageJumping => 2,
        StageExplode => 3,
        StageQuestion => 4,
        StageAngry => 5,
        StageWakeUp => 6,
        StageFinished => 7,
        _ => _slept ? 1 : 0
    };
}
