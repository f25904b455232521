using Godot;
using System;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
[Tool, GlobalClass]
public partial class TowerDefensePlantWallnutQX : TowerDefensePlant, INetworkSpawnStateReceiver
{
    /// <summary>
    /// Seconds spent in DownIdle before ToUp is sent; also the timer default when a save lacks one.
    /// </summary>
    private const double ReviveTime = 30.0;
    private const int SpikeFlag = 16;
    private const int BaseMaskFlags = 8;

    private AttackComponent _attackComponent;
    private StateHandle _downState;
    private StateHandle _downIdleState;
    private StateHandle _upState;
    /// <summary>
    /// Lets ConnectStateSignals run from both _Ready and BindBattlefieldAbilities without adding
    /// handlers twice.
    /// </summary>
    private bool _stateSignalsConnected;

    public bool isDowned;
    private double _reviveTimer;
    private int _originalPhysiqueTypeFlags;
    private int _originalMaskFlags;
    private int _originalCollisionFlags;
    /// <summary>
    /// Makes SetupBaseState run once per downing; RestoreNormalState clears it.
    /// </summary>
    private bool _baseSetupDone;

    public override void _Ready()
    {
        base._Ready();

        if (Engine.IsEditorHint() || editorPreviewMode)
            return;

        if (inGame == false)
            return;

        // Snapshot taken before any downed setup changes the instance, so RestoreNormalState can
        // undo the spike changes.
        _originalPhysiqueTypeFlags = instance.physiqueTypeFlags;
        _originalMaskFlags = instance.maskFlags;
        _originalCollisionFlags = instance.collisionFlags;

        _attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
        if (_attackComponent is { IsReleased: false })
        {
            _attackComponent.OnAttack += Attack;
        }

        _downState = StateMachine?.GetStateById("plant.wallnut_qx.down");
        _downIdleState = StateMachine?.GetStateById("plant.wallnut_qx.down_idle");
        _upState = StateMachine?.GetStateById("plant.wallnut_qx.up");
        ConnectStateSignals();
    }

    protected override void BindBattlefieldAbilities()
    {
        ConnectStateSignals();

        if (_attackComponent is { IsReleased: false })
        {
            _attackComponent.OnAttack += Attack;
        }
    }

    public override void _ExitTree()
    {
        DisconnectStateSignals();
        if (_attackComponent is { IsReleased: false })
        {
            _attackComponent.OnAttack -= Attack;
        }
        base._ExitTree();
    }

    private void ConnectStateSignals()
    {
        if (_stateSignalsConnected)
            return;

        if (_downState?.IsValid == true)
            _downState.Entered += DownEntered;
        if (_downIdleState?.IsValid == true)
        {
            _downIdleState.Entered += DownIdleEntered;
            _downIdleState.PhysicsProcessing += DownIdleProcessing;
        }
        if (_upState?.IsValid == true)
            _upState.Entered += UpEntered;

        _stateSignalsConnected = true;
    }

    private void DisconnectStateSignals()
    {
        if (!_stateSignalsConnected)
            return;

        if (_downState?.IsValid == true)
            _downState.Entered -= DownEntered;
        if (_downIdleState?.IsValid == true)
        {
            _downIdleState.Entered -= DownIdleEntered;
            _downIdleState.PhysicsProcessing -= DownIdleProcessing;
        }
        if (_upState?.IsValid == true)
            _upState.Entered -= UpEntered;

        _stateSignalsConnected = false;
    }

    private void Attack()
    {
        // A downed plant plays no sound and fires no attack event.
        if (isDowned)
            return;

        AudioManager.Instance.AudioPlay("Spike", AudioManagerEnum.TYPE.SFX);
        _attackComponent.AttackEventExecute();
    }

    public void SetupBaseState()
    {
        if (_baseSetupDone)
            return;

        _baseSetupDone = true;
        isDowned = true;
        die = false;
        nearDie = false;
        instance.die = false;
        instance.nearDie = false;
        instance.invincible = false;
        instance.invincibleHurt = false;
        instance.invincibleSmash = false;
        // Health is refilled from hitpointsSave, and spikeHurt copies that value.
        instance.hitpoints = instance.hitpointsSave;
        instance.collisionFlags = _originalCollisionFlags;
        instance.maskFlags = BaseMaskFlags;
        // Keeps the original physique bits and adds SpikeFlag, while mask flags are replaced
        // outright.
        instance.physiqueTypeFlags = _originalPhysiqueTypeFlags | SpikeFlag;
        instance.spikeHurt = instance.hitpoints;

        if (_attackComponent is { IsReleased: false })
        {
            _attackComponent.alive = false;
        }

        SendStateEvent("ToDown");
    }

    public override void IdleEntered()
    {
        base.IdleEntered();
        // Covers an isDowned set by an import that ran before the node was ready.
        if (isDowned)
        {
            SetupBaseState();
        }
    }

    public override void Destroy(bool freeInstance = true)
    {
        // Example: with isDowned false, isShovel false, die true and hitpoints 0, !(true && false)
        // is true, so the plant goes down instead. With hitpoints 5, when shoveled, or when
        // already downed, base.Destroy runs.
        if (!isDowned && !isShovel && !(die && instance.hitpoints > 0))
        {
            SetupBaseState();
            return;
        }

        base.Destroy(freeInstance);
    }

    public void RestoreNormalState()
    {
        isDowned = false;
        // Clearing this lets a later lethal Destroy set up the downed state again.
        _baseSetupDone = false;
        instance.maskFlags = _originalMaskFlags;
        instance.physiqueTypeFlags = _originalPhysiqueTypeFlags;
        instance.spikeHurt = 0;
        RestoreFullHealthAfterRevive();

        if (_attackComponent is { IsReleased: false })
        {
            _attackComponent.alive = true;
        }
    }

    private void DownEntered()
    {
        if (sprite != null && sprite.HasClip("Down"))
            sprite.SetAnimation("Down", false);
    }

    private void DownIdleEntered()
    {
        if (sprite != null && sprite.HasClip("DownIdle"))
            sprite.SetAnimation("DownIdle");
        // Keeps a timer restored from a save when it lies in (0, 30], and otherwise starts a full
        // 30. For example, 12.5 stays, while 0 or 40 becomes 30.
        if (_reviveTimer <= 0 || _reviveTimer > ReviveTime)
        {
            _reviveTimer = ReviveTime;
        }
        if (isDowned)
        {
            if (_attackComponent is { IsReleased: false })
            {
                _attackComponent.alive = false;
            }
        }
    }

    private void DownIdleProcessing(double delta)
    {
        // The sprite speed follows timeScale even when CanRunAbility stops the countdown.
        if (sprite != null)
            sprite.timeScale = timeScale;
        if (!CanRunAbility())
            return;

        // Negative delta counts as zero, and time is scaled: delta 0.5 at timeScale 2 removes 1.
        _reviveTimer -= Math.Max(0, delta) * timeScale;
        if (_reviveTimer <= 0)
        {
            SendStateEvent("ToUp");
        }
    }

    private void UpEntered()
    {
        if (sprite != null && sprite.HasClip("Up"))
            sprite.SetAnimation("Up", false);
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        if (clip == "Down")
        {
            SendStateEvent("ToDownIdle");
        }
        else if (clip == "Up")
        {
            // Flags and attack are restored before ToRevived is sent.
            RestoreNormalState();
            SendStateEvent("ToRevived");
        }
    }

    public void ImportNetworkSpawnState(Godot.Collections.Dictionary data)
    {
        bool oldValue = isDowned;
        isDowned = data?.GetValueOrDefault("isDowned", false).AsBool() ?? false;
        // Setup runs only on a false-to-true change after the node is ready.
        if (isDowned && !oldValue && IsNodeReady())
        {
            SetupBaseState();
        }
    }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        return new Godot.Collections.Dictionary { ["isDowned"] = isDowned };
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        // Only the flag is copied here, with no setup or state event.
        isDowned = data?.GetValueOrDefault("isDowned", false).AsBool() ?? false;
    }

    public override int GetNetworkSpecialStateRevision()
    {
        // The revision changes exactly when isDowned flips.
        return isDowned ? 1 : 0;
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["isDowned"] = isDowned,
            ["reviveTimer"] = _reviveTimer,
            ["originalPhysiqueTypeFlags"] = _originalPhysiqueTypeFlags,
            ["originalMaskFlags"] = _originalMaskFlags,
        };
    }

    public override bool ImportVariantSaveWhenEmpty()
    {
        return true;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        isDowned = data.GetValueOrDefault("isDowned", false).AsBool();
        _reviveTimer = data.GetValueOrDefault("reviveTimer", ReviveTime).AsDouble();
        // Missing keys fall back to the config flags, not the live instance.
        _originalPhysiqueTypeFlags = data.GetValueOrDefault("originalPhysiqueTypeFlags", config.physiqueTypeFlags).AsInt32();
        _originalMaskFlags = data.GetValueOrDefault("originalMaskFlags", config.maskFlags).AsInt32();

        if (isDowned && IsNodeReady())
        {
            SetupBaseState();
        }
    }
}
