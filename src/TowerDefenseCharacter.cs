/*
 * Defines a combat character's static flags, cached property and event names, per-frame
 * bookkeeping fields and three nested helpers. A fast-callback target routes physics callback ids
 * to idle or sleep processing. A disposable scope swaps the damage contact cell in and restores
 * the earlier one on dispose. A watcher node waits for a transform target to enter the tree,
 * applies its hitpoint and visual scale and optional body HP, then frees itself and hands over
 * from the source. A debug method logs the main state and each configured component state.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Logger;
using DALVEVAN.ModEditor;
using Godot;
using Godot.Collections;
using static Godot.Control;
using static TowerDefenseEnum;

/// <summary>游戏角色基类，表示游戏中的可战斗实体（玩家植物、敌人僵尸等）。
/// <para>MVVM 重构说明：View 本体（属性/方法/信号）统一保留在本方法；原语法糖重载仅作为兼容包装调用本体。</para>
/// <para>继承自 TowerDefenseGroundItemBase，拥有完整的生命周期管理、动画系统、伤害系统和位图组件系统。</para>
/// <para>State 层级详见对应状态文件头注释；Method 层级详见 MethodSignatures.md 与本方法注释。</para>
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseCharacter : TowerDefenseGroundItemBase, IAabbCollisionPreview2D {
    public static bool UseCharacterBatch = true;
    public int syncId = -1;
    /// <summary>
    /// Hides the base member with `new`; it is read once when the type is initialised, not per
    /// call.
    /// </summary>
    protected new static readonly bool CachedEditorHint = Godot.Engine.IsEditorHint();

    private static readonly StringName PropPreviewDamagePoint = nameof(PreviewDamagePointPersontage);
    private static readonly StringName PropArmor = "Armor";
    private static readonly StringName PropCustom = "Custom";
    private static readonly Vector2 ShieldIndicatorDisplayOffset = new Vector2(14f, -14f);

    // Godot 切 CALL_IDLE/SLEEP 回调后，角色热路径直接取静态缓存 id；
    // 这里保留旧事件名仅用于资源编译与兼容路径
    private static readonly StringName ToIdleStateEvent = "ToIdle";
    private static readonly StringName ToSleepStateEvent = "ToSleep";
    private static readonly StringName ToComponentStateEvent = "ToComponent";
    /// <summary>
    /// Starts at -1 so it cannot match any frame number before a first value is stored.
    /// </summary>
    private long _worldHitRectCacheFrame = -1L;
    private float _localScaleXSnapshot = 1f;

    // 碰撞 3.0 低频回调保留父类分支/缩放观察，实体复合 body 更新时递增。
    private ulong _hitBoxBoundsRevision = 1UL;
    private Vector2 _renderAncestorScaleSnapshot = Vector2.One;

    // 角色 process_mode 多数子项为 Inherit，可复用父类的子树批量关闭/恢复快路径。
    private bool _batchUsesInheritedProcessMode = true;

    // 实体声明给出对应 IdleState / SleepState 的 CALL_IDLE / CALL_SLEEP 期。
    // Godot 的 ticker schedule 会重复投递这些回调；把它们折叠成角色级主状态机推进，
    // 不达到声明阶段或组件主状态未变化时完全跳过 Godot 内部回调。
    private long _lastRemoteMainStateMachineRevision = -1L;
    /// <summary>
    /// These three start at ulong.MaxValue, so none equals a real frame counter value until one is
    /// recorded.
    /// </summary>
    private ulong _lastMainStateMachineProcessFrame = ulong.MaxValue;
    private ulong _lastComponentStateMachineProcessFrame = ulong.MaxValue;
    private ulong _lastMainStateMachinePhysicsFrame = ulong.MaxValue;
    private sealed class MainStatePhysicsFastCallbackTarget : IStateMachinePhysicsFastCallbackTarget {
        private readonly TowerDefenseCharacter _owner;

        internal MainStatePhysicsFastCallbackTarget(TowerDefenseCharacter owner) {
            _owner = owner;
        }

        /// <summary>
        /// Id 1 runs idle processing and id 2 runs sleep processing; any other id does nothing.
        /// </summary>
        void IStateMachinePhysicsFastCallbackTarget.InvokeStateMachinePhysicsFastCallback(int callbackId, double delta) {
            switch (callbackId) {
                case 1:
                    _owner.IdleProcessing(delta);
                    break;
                case 2:
                    _owner.SleepProcessing(delta);
                    break;
            }
        }
    }
    /// <summary>
    /// Meant for a `using` block. Because each scope keeps the cell that was set before it, nested
    /// scopes unwind in order: outer sets X, inner sets Y, disposing inner restores X, disposing
    /// outer restores the earlier cell.
    /// </summary>
    internal readonly struct DamageContactScope : IDisposable {
        private readonly TowerDefenseCharacter _character;
        private readonly TowerDefenseCellInstance _previous;

        internal DamageContactScope(TowerDefenseCharacter character, TowerDefenseCellInstance contactCell) {
            _character = character;
            _previous = character._damageContactCell;
            character._damageContactCell = contactCell;
        }

        public void Dispose() {
            _character._damageContactCell = _previous;
        }
    }
    private sealed partial class TransformWatcher : Node {
        private readonly TowerDefenseCharacter _source;
        private readonly TowerDefenseCharacter _target;
        /// <summary>
        /// The body HP is written to the target only when _syncBodyHp is set.
        /// </summary>
        private readonly double _bodyHp;
        private readonly bool _syncBodyHp;
        private readonly bool _removeSource;
        private readonly Action<TowerDefenseCharacter>? _onTargetReady;
        private readonly double _hitpointScale;
        private readonly Vector2 _visualScale;

        private bool _readyInvoked;
        private int _waitFrames;
        private int _elapsedFrames;

        public TransformWatcher(
            TowerDefenseCharacter source,
            TowerDefenseCharacter target,
            double bodyHp,
            bool syncBodyHp,
            bool removeSource,
            Action<TowerDefenseCharacter>? onTargetReady,
            double hitpointScale = 1.0,
            Vector2 visualScale = default) {
            _source = source;
            _target = target;
            _bodyHp = bodyHp;
            _syncBodyHp = syncBodyHp;
            _removeSource = removeSource;
            _onTargetReady = onTargetReady;
            _hitpointScale = hitpointScale;
            // A default (0,0) scale becomes (1,1), so an omitted argument never shrinks the target
            // to nothing.
            _visualScale = visualScale == default ? Vector2.One : visualScale;
        }

        /// <summary>
        /// Frames count from the first call. If the target is already in the tree on frame 1,
        /// scaling and the callback run then, frames 1 and 2 only raise _waitFrames to 2, and frame
        /// 3 frees the watcher and hands over. Waiting frames count toward the timeout.
        /// </summary>
        public override void _Process(double delta) {
            _elapsedFrames++;
            if (_elapsedFrames > TransformTimeoutFrames) {
                // On timeout the watcher is freed without removing the source.
                QueueFree();
                return;
            }

            if (!_readyInvoked) {
                // If the target was freed first, the watcher drops itself and the source is kept.
                if (!GodotObject.IsInstanceValid(_target)) {
                    QueueFree();
                    return;
                }
                // Returns early without touching _waitFrames, so the two-frame delay starts only
                // after the target is in the tree.
                if (!_target.IsInsideTree()) {
                    return;
                }

                _readyInvoked = true;
                // 过渡体挂到新父节点后仍处于本帧首个 _Process；此时应用
                // 敌人血量分档 / 变身倍率，可确保目标进入树时就显示为正确角色。
                _target.SetHitpointAndScale(_hitpointScale, _visualScale);
                // The saved and the current hitpoints are both set to the body HP, and the change
                // is reported with the value it replaced.
                if (_syncBodyHp && GodotObject.IsInstanceValid(_target.instance)){
                    var from = _target.instance.hitpoints;
                    _target.instance.hitpointsSave = _bodyHp;
                    _target.instance.hitpoints = _bodyHp;
                    DALVEVAN.ModEditor.ModSystem.ValriLioCombat.Life(_target.instance, from, "Transform", null);
                }
                _onTargetReady?.Invoke(_target);
            }

            if (_waitFrames < 2) {
                _waitFrames++;
                return;
            }

            // QueueFree is deferred, so the handover below still runs in this same call.
            QueueFree();
            if (_removeSource && GodotObject.IsInstanceValid(_source)) {
                _source.RemoveAfterHandOver(_target);
            }
        }
    }

    // 动画理论上存储状态，这里存储动画状态
    /// <summary>显示血量时的偏移
    /// <para>这个偏移本质是让所有 AnimationItem 的缩放中心偏移到这个位置，但是由于显示血量具有位置、缩放、交互等需求，因此直接用一个 Item 表示</para>
    /// </summary>
    [Export] public Vector2 showHealthOffset = Vector2.Zero;
    [Export] public string idleAnimeClip = "Idle";
    /// <summary>
    /// Sleep uses the same clip name as idle unless it is set to something else.
    /// </summary>
    [Export] public string sleepAnimeClip = "Idle";
    /// <summary>死亡时触发的阵营
    /// <para>这里之所以是阵营而不是能够影响场地的 <see cref="DamageType"/> 是因为，植物免疫的伤害类型并不代表植物阵营就不能杀死其他植物；僵尸同理</para>
    /// <para>为单棵植物设计特殊的可影响场地的伤害类型是一个过于复杂的需求，因此只让它能触发自卫判定就够了</para>
    /// </summary>
    private TowerDefenseEnum.CHARACTER_CAMP _deathCamp = CHARACTER_CAMP.NOONE;
    private string _damagePartClip = "particles";
    private double _previewDamagePointPersontage = 1;

    #region CharacterTransfigured

    private bool _componentAlive = true;
    public double timeScaleInit = 1;
    private double _mapSpeed = 1;
    private double _mapHealth = 1;
    private double _mapSize = 1;
    public double timeScale = 1, timeScaleSave = 1;
    public bool inGame = true;
    public bool useIdleAnimeReset = true;
    #endregion
    private ulong _componentGameplayPhysicsSnapshotFrame = ulong.MaxValue;
    private ulong _physicsGlobalPositionFrame = ulong.MaxValue;
    /// <summary>
    /// Starts at -1, a value that differs from any real hitpoint count.
    /// </summary>
    private int _shieldIndicatorHitpoints = -1;
    private readonly List<AdobeAnimateExternalVisualHandle> _legacySpriteGroupVisualHandles = new List<AdobeAnimateExternalVisualHandle>();

    #region 方法(View本体, 唯一真实实现)

    #endregion

    #region AutoRegionNodeEvents
    #endregion
    #region AutoRegionSignals
    #endregion

    #region 游戏功能(View本体, 唯一真实实现)



    /// <summary>调试信息：显示当前主状态
    /// <para>如果是单组件的实体，<see cref="StateMachine"/>=null, 此时不打印</para>
    /// </summary>
    public void PrintCharacterCurrentState() {
        // Single-component entities have no main state machine, so nothing is logged for them.
        if (StateMachine == null) return;
        TowerDefenseLogger.Info(TowerDefenseLogCategory.COMBAT, Logger.ModLogger.ModId(), $"{iname}{name}: 主状态={StateMachine.CurrentState}");
        // stateMachineConfigIndices holds positions in componentConfigures; each one is logged
        // with its component's current state.
        foreach (int index in stateMachineConfigIndices) {
        	var c=componentConfigures[index];
        	TowerDefenseLogger.Info(TowerDefenseLogCategory.COMBAT, Logger.ModLogger.ModId(), $"\t\t{c.GetRealName()}->{c.StateMachine.CurrentState}");
        }
    }

    #endregion

    /// <summary>
    /// Godot needs a parameterless constructor to create C# script instances.
    /// </summary>
    public TowerDefenseCharacter() { }
}
