/*
 * Drives a zombie that bounces on a pogo ball and, once the ball is gone, attacks by sending its
 * detached head up and down onto a target. Bouncing runs in the pogo state handlers:
 * PogoProcessing drifts the body and picks a hop destination, and Land, hooked to OnLand, strikes
 * the ground, shoves giant allies and starts the async hop tween. Without the pogo, TrySquash
 * sends ToSquash. The four squash states then advance on head animation completions and on the
 * _squashWait countdown in BatchUpdate, and the sequence ends in Die. Save and network import set
 * _squashRestored, which tells the state Entered handlers to keep imported values instead of
 * recomputing them. Decisions are gated on gameplay authority, while visuals also run on other
 * peers.
 */
using Godot;
using System.Collections.Generic;
using Variant = Godot.Variant;

[Tool]
[ScriptPath("res://Asset/Anime/Character/Zombie/Challenge/PogoballSquash/Scene/TowerDefenseZombiePogoballSquash.cs")]
public partial class TowerDefenseZombiePogoballSquash : TowerDefenseZombie
{
    /// <summary>
    /// Explosion events that ImpactGround uses when a pogo landing finds no plant surround to
    /// smash.
    /// </summary>
    [Export] public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList { get; set; } = new Godot.Collections.Array<TowerDefenseCharacterEventBase>();
    /// <summary>
    /// Events for the squash slam; SmashGround does nothing when this list is null or empty.
    /// </summary>
    [Export] public Godot.Collections.Array<TowerDefenseCharacterEventBase> squashEventList { get; set; } = new Godot.Collections.Array<TowerDefenseCharacterEventBase>();

    /// <summary>
    /// A null handle counts as inactive, so this reads false before ConnectStateSignals has run and
    /// after DisconnectStateSignals.
    /// </summary>
    public bool IsSquashing =>
        _squashUpStateHandle?.IsActive == true ||
        _squashHoldStateHandle?.IsActive == true ||
        _squashDownStateHandle?.IsActive == true ||
        _squashImpactStateHandle?.IsActive == true;

    /// <summary>
    /// Later stages are tested first, giving 0 for no squash through 4 for impact;
    /// GetNetworkSpecialStateRevision folds this into its revision number.
    /// </summary>
    private int SquashStageIndex
    {
        get
        {
            if (_squashImpactStateHandle?.IsActive == true) return 4;
            if (_squashDownStateHandle?.IsActive == true) return 3;
            if (_squashHoldStateHandle?.IsActive == true) return 2;
            if (_squashUpStateHandle?.IsActive == true) return 1;
            return 0;
        }
    }

    /// <summary>
    /// The head sprite taken from ZombiePogoballSquashSprite; during a squash it is moved out from
    /// under the body sprite and tweened on its own.
    /// </summary>
    private AdobeAnimateSpriteBase _squashHead;
    /// <summary>
    /// The attack target's logical global position, captured in TrySquash before the state event;
    /// the landing offset and the smash are both aimed here.
    /// </summary>
    private Vector2 _squashPosition;
    /// <summary>
    /// The landing point in the head's local offset space; it is computed once per fresh squash and
    /// reused for the rise and the fall.
    /// </summary>
    private Vector2 _headLandingOffset;
    /// <summary>
    /// Countdown in seconds, scaled by timeScale: 0.25 s for the hold and 0.5 s between impact and
    /// death.
    /// </summary>
    private double _squashWait;
    private Tween _headTween;
    /// <summary>
    /// Set by ImportVariantSave when the save held an active squash; each squash Entered handler
    /// reads it, keeps the imported values and clears it.
    /// </summary>
    private bool _squashRestored;
    private StateHandle _squashUpStateHandle;
    private StateHandle _squashHoldStateHandle;
    private StateHandle _squashDownStateHandle;
    private StateHandle _squashImpactStateHandle;
    /// <summary>
    /// Incremented by StopBrainContactMovement; async landings and tween callbacks capture this
    /// value and stop once it has changed.
    /// </summary>
    private ulong _brainMovementGeneration;
    private StateHandle _pogoStateHandle;
    /// <summary>
    /// Keeps ConnectStateSignals from subscribing twice and DisconnectStateSignals from
    /// unsubscribing handlers that were never added.
    /// </summary>
    private bool _stateSignalsConnected;

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint()) return;
        if (!inGame || die || nearDie) return;
        if (!TowerDefenseManager.HasGameplayAuthority) return;

        // The pogo armor is removed once hitpoints reach 500 or less while still above the
        // near-death threshold, for example at 480 hp.
        if (hasPogo && instance.hitpoints <= 500 && instance.hitpoints > instance.hitpointsNearDeath)
            instance.ArmorDelete("PogoBallSquash");

        // The hold ends when the countdown runs out; at timeScale 2, the 0.25 s hold ends after
        // 0.125 s of delta.
        if (_squashHoldStateHandle?.IsActive == true)
        {
            _squashWait -= delta * timeScale;
            if (_squashWait <= 0)
                SendStateEvent("SquashDown");
        }
        else if (_squashImpactStateHandle?.IsActive == true)
        {
            // The impact stage waits 0.5 scaled seconds, then kills the zombie and hides the head,
            // which is no longer under the body sprite.
            _squashWait -= delta * timeScale;
            if (_squashWait <= 0f)
            {
                Die();
                _squashHead.Visible = false;
            }
        }
    }

    public override void WalkProcessing(double delta)
    {
        // Base walking movement runs first, then a squash is tried on every walk tick.
        base.WalkProcessing(delta);
        TrySquash();
    }

    public override void AttackProcessing(double delta)
    {
        // Only a pogo zombie or one attacking the brain uses the normal attack; otherwise
        // attacking means squashing.
        if (hasPogo || IsAttackingBrain)
        {
            base.AttackProcessing(delta);
            return;
        }
        TrySquash();
    }

    private void TrySquash()
    {
        // Bails while on the pogo, mid-squash, without authority, paused, at the brain, or when
        // the attack component has no attackable target.
        if (hasPogo || IsSquashing || !TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() ||
            sprite.pause || IsAttackingBrain || !attackComponent.CanAttack()) return;

        // Captured before the event so that SquashUpEntered, which runs on the transition, can aim
        // at it.
        _squashPosition = attackComponent.target.GetLogicalGlobalPosition();
        SendStateEvent("ToSquash");
    }

    private void SquashUpEntered()
    {
        // The flag is read into a local and cleared at once, so later stages of this squash take
        // the fresh path.
        var restored = _squashRestored;
        _squashRestored = false;
        IdleEntered();
        instance.maskFlags = 4;
        // Lets the head move independently of the body's animation.
        DetachSquashHead();

        // A restored squash keeps the imported landing offset instead of recomputing it from a
        // head that may already be in mid-flight.
        if (!restored)
        {
            var parent = _squashHead.GetParent<Node2D>();
            // Builds the head's local transform, dropping rotation, and inverts it to map the
            // target from parent space into offset space, minus (40, 40). With the head at (0, 0),
            // scale 1 and a target at parent-local (200, 100), the offset is (160, 60).
            var parentToGlobal = new Transform2D(0f, _squashHead.Scale, _squashHead.Skew, _squashHead.Position);
            _headLandingOffset = parentToGlobal.AffineInverse() * parent.ToLocal(_squashPosition) - new Vector2(40f, 40f);
        }

        _squashHead.timeScale = 4;
        _squashHead.SetAnimation("JumpUp", false, 0.2);
        // Rises toward a point 140 px above the landing spot over 0.5 s; HeadAnimeCompleted on
        // JumpUp then sends SquashHold.
        MoveSquashHead(_headLandingOffset - new Vector2(0f, 140f), 0.5d);
    }

    private void SquashHoldEntered()
    {
        // A fresh hold starts the 0.25 s wait; a restored hold keeps the imported remaining wait.
        if (!_squashRestored)
            _squashWait = 0.25;
        _squashRestored = false;
    }

    private void SquashDownEntered()
    {
        _squashRestored = false;
        _squashHead.SetAnimation("JumpDown", false, 0.2);
        // Drops onto the landing offset in 0.1 s; the JumpDown completion sends SquashImpact.
        MoveSquashHead(_headLandingOffset, 0.1);
    }

    private void SquashImpactEntered()
    {
        // A restored impact has already played its sound and dealt its damage, so only the flag is
        // cleared and the imported countdown continues.
        if (_squashRestored)
        {
            _squashRestored = false;
            return;
        }

        _squashWait = 0.5;
        AudioManager.Instance.AudioPlay("GargantuarThump", AudioManagerEnum.TYPE.SFX, 0.0, isRandomPitch: true);
        SmashGround(_squashPosition);
    }

    private void SmashGround(Vector2 impactPosition)
    {
        // A flattened area of (0.5, 0.2) at the impact point, with no excluded characters, using
        // this zombie's camp and collision flags.
        if (!TowerDefenseManager.HasGameplayAuthority || squashEventList == null || squashEventList.Count == 0) return;
        TowerDefenseExplode.CreateExplode(
            impactPosition,
            new Vector2(0.5f, 0.2f),
            squashEventList,
            new Godot.Collections.Array<TowerDefenseCharacter>(),
            camp,
            instance.collisionFlags,
            effect: false,
            putOnTheGround: true);
    }

    private void ImpactGround(Vector2 impactPosition, Vector2 effectPosition)
    {
        // On authority, a second-attack-component plant whose cell has a valid surround takes
        // SmashHurt(1800) instead of an explosion. The quake effect spawns on every peer
        // regardless of authority.
        if (TowerDefenseManager.HasGameplayAuthority)
        {
            var struck = false;
            var plant = _attackComponent2?.target;
            if (GodotObject.IsInstanceValid(plant) && GodotObject.IsInstanceValid(plant.cell))
            {
                var surround = plant.cell.GetSurround();
                if (GodotObject.IsInstanceValid(surround))
                {
                    surround.SmashHurt(1800);
                    struck = true;
                }
            }

            // The eventList explosion is only the fallback when no surround was struck.
            if (!struck)
            {
                TowerDefenseExplode.CreateExplode(
                    impactPosition,
                    new Vector2(0.5f, 0.2f),
                    eventList,
                    new Godot.Collections.Array<TowerDefenseCharacter>(),
                    camp,
                    instance.collisionFlags,
                    effect: false,
                    putOnTheGround: true);
            }
        }

        SpawnQuakeEffect(effectPosition);
    }

    private void SpawnQuakeEffect(Vector2 effectPosition)
    {
        // The one-shot quake sprite is placed 30 px above the given position and added to the
        // character node.
        var effect = TowerDefenseManager.CreateEffectSpriteOnce(QUAKE_SCENE, gridPos);
        effect.GlobalPosition = effectPosition - new Vector2(0f, 30f);
        TowerDefenseManager.GetCharacterNode().AddChild(effect);
    }

    private static PackedScene _QUAKE_SCENE;
    /// <summary>
    /// Loaded lazily on first use and cached in a static field shared by all instances.
    /// </summary>
    private static PackedScene QUAKE_SCENE => _QUAKE_SCENE ??= GD.Load<PackedScene>("uid://dwcqjpnoyit8f");
    /// <summary>
    /// The "character.attack.1" component, used for the tall-plant check and the surround smash.
    /// </summary>
    private AttackComponent _attackComponent2;

    private void DetachSquashHead()
    {
        // Position and rotation syncing is turned off on every call, even when the head was
        // already detached.
        _squashHead.usePos = false;
        _squashHead.useRotate = false;
        // The head is reparented only while it still sits under the body sprite, so repeated calls
        // leave it in place.
        if (_squashHead.GetParent() != sprite) return;

        var currentScale = _squashHead.Scale;
        var currentRotation = _squashHead.Rotation;
        // Godot's Reparent keeps the global transform, so the previous local scale and rotation
        // are assigned back afterwards while position keeps its global placement.
        _squashHead.Reparent(sprite.GetParent());
        _squashHead.Scale = currentScale;
        _squashHead.Rotation = currentRotation;
    }

    private void MoveSquashHead(Vector2 offset, double duration)
    {
        // The previous tween is killed so that two tweens never compete for offset and rotation.
        if (GodotObject.IsInstanceValid(_headTween))
            _headTween.Kill();
        _headTween = CreateTween().SetParallel().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quart);
        _headTween.TweenProperty(_squashHead, "rotation", 0.0, duration);
        _headTween.TweenProperty(_squashHead, "offset", offset, duration);
    }

    private void HeadAnimeCompleted(string clip)
    {
        // Only the authority advances squash states, and only when the finished clip matches the
        // active stage, so a stray completion is ignored.
        if (!TowerDefenseManager.HasGameplayAuthority || die || nearDie) return;
        if (clip == "JumpUp" && _squashUpStateHandle?.IsActive == true)
            SendStateEvent("SquashHold");
        else if (clip == "JumpDown" && _squashDownStateHandle?.IsActive == true)
            SendStateEvent("SquashImpact");
    }

    public bool isJump;
    private bool _hasPogo = true;
    public bool hasPogo
    {
        get => _hasPogo;
        // Losing the pogo sets collision flags to 1, switches to the Idle clip and triples walk
        // speed; setting it back to true does not undo these.
        set
        {
            _hasPogo = value;
            if (!_hasPogo)
            {
                instance.collisionFlags = 1;
                idleAnimeClip = "Idle";
                walkSpeedScale = 3.0;
            }
        }
    }

    private void BumpAlly()
    {
        TowerDefenseCharacter target = null;
        // Among the valid characters overlapping the hit rect in this row, the one with the
        // greatest X is chosen.
        foreach (var candidate in TowerDefenseManager.Instance.characterRegistry.GetCharactersIntersectingRectList(WorldHitRect, gridPos.Y))
        {
            if (!CanBumpAlly(candidate))
                continue;
            if (target == null || candidate.GetLogicalGlobalPosition().X > target.GetLogicalGlobalPosition().X)
                target = candidate;
        }
        if (target == null) return;

        target.ySpeed = -200d;
        var startX = target.GetLogicalGlobalPosition().X;
        var previousX = startX;
        // Half a grid against the facing sign; with both scales positive and an 80 px grid the
        // ally moves 40 px toward negative X over 0.5 s.
        var targetOffset = -Mathf.Sign(Scale.X * transformPoint.Scale.X) * TowerDefenseManager.Instance.GetMapGridSize().X * 0.5f;
        var sourceCamp = camp;
        var tween = target.CreateTween().SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
        tween.TweenMethod(Callable.From((float value) =>
        {
            // The tween stops if this zombie is freed, changes camp, or the ally stops qualifying
            // partway through.
            if (!GodotObject.IsInstanceValid(this) || camp != sourceCamp || !CanBumpAlly(target))
            {
                tween.Kill();
                return;
            }
            // Applies only the change since the last step, so other motion on the ally still adds
            // up.
            target.ApplyKnockbackOffset(value - previousX);
            previousX = value;
        }), startX, startX + targetOffset, 0.5d);
    }

    private bool CanBumpAlly(TowerDefenseCharacter target)
    {
        // Only living, knockback-able zombies of the same camp that are not hard-control immune
        // qualify, with physique ordered from GIANT up to but not including DEPARTED_GIANT.
        return GodotObject.IsInstanceValid(target) &&
               target != this &&
               target is TowerDefenseZombie &&
               target.inGame &&
               !target.die &&
               !target.nearDie &&
               !target.isDestroy &&
               target.CanReceiveKnockback &&
               !target.IsHardControlImmune &&
               target.camp == camp &&
               target.instance.zombiePhysique >= TowerDefenseEnum.ZOMBIE_PHYSIQUE.GIANT &&
               target.instance.zombiePhysique < TowerDefenseEnum.ZOMBIE_PHYSIQUE.DEPARTED_GIANT;
    }

    protected override void OnKnockbackDisplaced(float offsetX)
    {
        base.OnKnockbackDisplaced(offsetX);
        // During a plant hop the destination shifts with the knockback, so the hop still lands the
        // same distance ahead.
        if (pogoPlant)
            jumpToPos += offsetX;
    }

    public override void StopBrainContactMovement()
    {
        base.StopBrainContactMovement();
        // The generation bump makes pending hop callbacks and awaits in
        // CompletePogoPlantLandingAsync return without acting.
        _brainMovementGeneration++;
        if (GodotObject.IsInstanceValid(moveTween))
            moveTween.Kill();
        moveTween = null;
        isJump = false;
        pogoPlant = false;
        quake = false;
        ySpeed = 0;
        // Clears every jump flag and snaps the body to ground height.
        z = groundHeight;
    }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        // The full variant save is sent only mid-squash; otherwise an empty dictionary is sent,
        // which ImportNetworkSpecialState ignores.
        return new Godot.Collections.Dictionary
        {
            ["rev"] = GetNetworkSpecialStateRevision(),
            ["hasPogo"] = hasPogo,
            ["squash"] = IsSquashing ? ExportVariantSave() : new Godot.Collections.Dictionary()
        };
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        var hadPogo = hasPogo;
        // A missing key keeps the current value; going from pogo to no pogo also halts any pogo
        // movement in progress.
        hasPogo = data.GetValueOrDefault("hasPogo", hasPogo).AsBool();
        if (hadPogo && !hasPogo)
            StopBrainContactMovement();
        if (data.ContainsKey("squash") && data["squash"].AsGodotDictionary().Count > 0)
            ImportVariantSave(data["squash"].AsGodotDictionary());
    }

    /// <summary>
    /// Pogo adds 1 and each squash stage adds 2, so every combination differs: pogo with no squash
    /// is 1, no pogo at impact is 8.
    /// </summary>
    public override int GetNetworkSpecialStateRevision() => (hasPogo ? 1 : 0) + SquashStageIndex * 2;

    /// <summary>
    /// Landings still to skip before the next hop tween; each hop resets it to 2 or 3.
    /// </summary>
    public int jumpWait = 2;

    protected override bool UsesEquippedBrainRetreatMovement => hasPogo;

    protected override void DiscardBrainJumpEquipment()
    {
        // Does nothing once the pogo is already gone, so the armor is not deleted twice.
        if (!hasPogo)
            return;
        instance.ArmorDelete("PogoBallSquash");
        hasPogo = false;
    }
    /// <summary>
    /// Set when PogoProcessing picks a hop destination and cleared when the hop tween finishes, on
    /// Block, or on stop/death.
    /// </summary>
    public bool pogoPlant;
    public double jumpToPos;
    public bool quake;
    public Tween moveTween;

    private void ConnectStateSignals()
    {
        // Waits until the state machine is initialized; once connected it never connects again.
        if (_stateSignalsConnected || StateMachine?.IsInitialized != true)
            return;

        _pogoStateHandle = StateMachine?.GetStateById("zombie.pogoball.pogo");
        if (_pogoStateHandle?.IsValid == true)
        {
            _pogoStateHandle.Entered += PogoEntered;
            _pogoStateHandle.Exited += PogoExited;
            _pogoStateHandle.PhysicsProcessing += PogoProcessing;
        }

        _squashUpStateHandle = StateMachine?.GetStateById("zombie.pogoballsquash.squash_up");
        _squashHoldStateHandle = StateMachine?.GetStateById("zombie.pogoballsquash.squash_hold");
        _squashDownStateHandle = StateMachine?.GetStateById("zombie.pogoballsquash.squash_down");
        _squashImpactStateHandle = StateMachine?.GetStateById("zombie.pogoballsquash.squash_impact");
        // The squash handlers are attached only when all four states resolve; the connected flag
        // is set even otherwise, so a missing state is not retried.
        if (_squashUpStateHandle?.IsValid == true && _squashHoldStateHandle?.IsValid == true &&
            _squashDownStateHandle?.IsValid == true && _squashImpactStateHandle?.IsValid == true)
        {
            _squashUpStateHandle.Entered += SquashUpEntered;
            _squashHoldStateHandle.Entered += SquashHoldEntered;
            _squashDownStateHandle.Entered += SquashDownEntered;
            _squashImpactStateHandle.Entered += SquashImpactEntered;
        }

        _stateSignalsConnected = true;
    }

    private void DisconnectStateSignals()
    {
        if (!_stateSignalsConnected)
            return;

        if (_pogoStateHandle != null)
        {
            _pogoStateHandle.Entered -= PogoEntered;
            _pogoStateHandle.Exited -= PogoExited;
            _pogoStateHandle.PhysicsProcessing -= PogoProcessing;
        }

        if (_squashUpStateHandle != null) _squashUpStateHandle.Entered -= SquashUpEntered;
        if (_squashHoldStateHandle != null) _squashHoldStateHandle.Entered -= SquashHoldEntered;
        if (_squashDownStateHandle != null) _squashDownStateHandle.Entered -= SquashDownEntered;
        if (_squashImpactStateHandle != null) _squashImpactStateHandle.Entered -= SquashImpactEntered;

        // Handles are nulled, so IsSquashing reads false afterwards.
        _pogoStateHandle = null;
        _squashUpStateHandle = null;
        _squashHoldStateHandle = null;
        _squashDownStateHandle = null;
        _squashImpactStateHandle = null;
        _stateSignalsConnected = false;
    }

    public override void _ExitTree()
    {
        OnLand -= Land;
        DisconnectStateSignals();
        if (GodotObject.IsInstanceValid(_squashHead))
            _squashHead.OnAnimeCompleted -= HeadAnimeCompleted;
        base._ExitTree();
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;

        _attackComponent2 = componentManager.GetRuntime<AttackComponent>("character.attack.1");
        OnLand += Land;
        _squashHead = ((ZombiePogoballSquashSprite)sprite).head;
        _squashHead.OnAnimeCompleted += HeadAnimeCompleted;
        // An initial upward speed starts the first bounce.
        ySpeed = -300;
        ConnectStateSignals();
    }

    public override void Walk()
    {
        // A living zombie is never pulled out of a squash by Walk.
        if (IsSquashing && !die && !nearDie) return;
        if (hasPogo)
            SendStateEvent("ToPogo");
        else
            SendStateEvent("ToWalk");
    }

    public void PogoEntered()
    {
        sprite.SetAnimation("Pogo", true, 0.2);
        // The bounce is only kicked off from the ground, so re-entering the state mid-air does not
        // add lift.
        if (isGround)
            ySpeed = -300;
    }
    public void PogoProcessing(double delta)
    {
        if (die) 
            return;
        // The sprite speed is kept in sync on every peer, before the authority check.
        sprite.timeScale = timeScale;
        if (!TowerDefenseManager.HasGameplayAuthority)
            return;
        var hasTarget = attackComponent.CanAttack();
        // A wheel-type or burst-wheel-armored plant pops the ball: it takes spike damage or is
        // destroyed, and the zombie loses the pogo and walks.
        if (hasTarget && attackComponent.target is TowerDefensePlant && !attackComponent.target.IsEffectImmune && ((attackComponent.target.instance.physiqueTypeFlags & TowerDefenseEnum.PHYSIQUE_TYPE_FLAGS.WHEEL) != 0 || attackComponent.target.instance.HasBurstWheelArmor()))
        {
            if (attackComponent.target.instance.spikeHurt != -1)
                attackComponent.target.Hurt(100, true, hurtSpikeValue: attackComponent.target.instance.spikeHurt);
            else
                attackComponent.target.Destroy();
            instance.ArmorDelete("PogoBallSquash");
            hasPogo = false;
            isJump = false;
            AudioManager.Instance.AudioPlay("Bonk", AudioManagerEnum.TYPE.SFX, 0.0, isRandomPitch: true);
            Walk();
        }
        else if (!pogoPlant)
        {
            // Drift is 30 px/s times sprite speed and facing; at delta 1/60 with all scales 1 it
            // moves 0.5 px toward negative X, doubled past groundRight.
            var stopMove = sprite.pause;
            var physicsFrame = TowerDefenseProcessModeDispatch.CurrentPhysicsFrame;
            var globalPos = GetGlobalPositionForPhysicsFrame(physicsFrame);
            if (!quake && !stopMove)
            {
                var scale = sprite.timeScale;
                var playBackValue = (sprite.playBack ? -1 : 1);

                var offsetValue = (30 * delta) * scale * transformPoint.Scale.X * Scale.X * playBackValue;
                if (globalPos.X > groundRight)
                    offsetValue *= 2;
                globalPos.X -= (float)offsetValue;
                SetGlobalPositionForPhysicsFrame(globalPos, physicsFrame);
            }

            // With a target in reach, the hop destination is one grid plus 10 px ahead; at X 500
            // with an 80 px grid and scale 1 it is 410.
            if (!stopMove && (hasTarget || attackComponent.CanAttack()))
            {
                quake = false;
                pogoPlant = true;
                var sScale = Scale.X;

                jumpToPos = globalPos.X - TowerDefenseManager.Instance.GetMapGridSize().X * sScale - 10f * sScale;
                // A tall plant ahead turns the hop into a quake jump in place.
                if (_attackComponent2.HasAttackGridTargetCandidates() && _attackComponent2.CanAttack() && GodotObject.IsInstanceValid(_attackComponent2.target) && _attackComponent2.target.instance.height >= TowerDefenseEnum.PLANT_HEIGHT.TALL)
                {
                    quake = true;
                    jumpToPos = globalPos.X;
                }
            }
        }
    }
    public void PogoExited() { }

    public override void ArmorHitpointsEmpty(string armorName)
    {
        base.ArmorHitpointsEmpty(armorName);
        
        if (armorName == "PogoBallSquash")
        {
            StopBrainContactMovement();
            // The buff flags become -1 when SpecialHelmet remains, otherwise 0.
            instance.unUseBuffFlags = instance.ArmorHas("SpecialHelmet") ? -1 : 0;
            isJump = false;
            hasPogo = false;
            // The ground height component takes over water height again and the body settles to
            // water level.
            if (groundHeightComponent?.IsReleased == false)
                groundHeightComponent.handleWaterHeight = true;
            if (inWater)
                groundHeight = -waterHeight;
            // Walks only if still alive and above the near-death threshold.
            if (!die && !nearDie && instance.hitpoints > instance.hitpointsNearDeath)
                Walk();
        }
    }
    public override void SetZ()
    {
        base.SetZ();
        if (GodotObject.IsInstanceValid(waterLineSprite))
            waterLineSprite.Visible = inWater && z <= groundHeight + 0.1d;
    }
    public override void InWater()
    {
        base.InWater();
        if (hasPogo)
        {
            // With a pogo in water, ground height stays at 0 so the zombie keeps bouncing at the
            // surface instead of sinking.
            groundHeight = 0;
           if (groundHeightComponent?.IsReleased == false)
                groundHeightComponent.handleWaterHeight = false;
        }
        SetZ();
    }
    public override void OutWater()
    {
        if (hasPogo)
        {
            if (groundHeightComponent?.IsReleased == false)
                groundHeightComponent.handleWaterHeight = true;
        }
        base.OutWater();

        // Leaving the water restarts the bounce for a living pogo zombie.
        if (die || isDestroy || !hasPogo) return;
        ySpeed = -300;
    }
    public void Land()
    {
        // Runs on every landing via OnLand; resets gravity to 490 and the bounce to -300.
        if (die || !hasPogo || IsAttackingBrain) return;
        if (inWater)
            CreateSplash();
        isJump = false;
        gravity = 490;
        ySpeed = -300;

        if (!TowerDefenseManager.HasGameplayAuthority)
            return;

        // A tall plant ahead at landing makes this a quake landing with a higher -400 bounce.
        if (_attackComponent2.HasAttackGridTargetCandidates() && _attackComponent2.CanAttack() && GodotObject.IsInstanceValid(_attackComponent2.target) && _attackComponent2.target.instance.height >= TowerDefenseEnum.PLANT_HEIGHT.TALL)
        {
            quake = true;
        }

        if (quake)
            ySpeed = -400;

        BumpAlly();
        ImpactGround(GetLogicalGlobalPosition(), GetLogicalGlobalPosition(transformPoint));
        // Quake is cleared after the impact; CompletePogoPlantLandingAsync may set it again for
        // the next landing.
        quake = false;

        if (!pogoPlant)
            return;

        CompletePogoPlantLandingAsync();
    }

    private async void CompletePogoPlantLandingAsync()
    {
        // The generation is captured before any await so that a later stop cancels the rest of
        // this landing.
        var moveGeneration = _brainMovementGeneration;
        if (die || !hasPogo || !pogoPlant)
            return;

        isJump = true;
        // While jumpWait is above zero, this landing only consumes one wait.
        if (jumpWait > 0)
            jumpWait--;
        else
        {
            // Godot's integer RandRange is inclusive, so the next wait is 2 or 3.
            jumpWait = GD.RandRange(2, 3);
            var tween = moveTween = CreateTween();
            tween.SetEase(Tween.EaseType.InOut);
            tween.SetTrans(Tween.TransitionType.Sine);
            var previousJumpX = GetLogicalGlobalPosition().X;
            // Callbacks apply motion only while the generation still matches.
            tween.TweenMethod(Callable.From((float value) =>
            {
                if (moveGeneration == _brainMovementGeneration)
                    SetPogoTweenX(value, ref previousJumpX);
            }), previousJumpX, (float)jumpToPos, 0.5);
            ySpeed = -400;
            // The next landing after this hop is a quake landing.
            quake = true;
            await ToSignal(tween, Tween.SignalName.Finished);
            if (die || !IsInsideTree() || moveGeneration != _brainMovementGeneration)
                return;
            pogoPlant = false;
        }

        // After 0.2 s isJump is cleared, unless the zombie died, left the tree, or was stopped.
        await ToSignal(GetTree().CreateTimer(0.2), SceneTreeTimer.SignalName.Timeout);
        if (die || !IsInsideTree() || moveGeneration != _brainMovementGeneration)
            return;
        isJump = false;
    }

    private void SetPogoTweenX(float value, ref float previousTweenX)
    {
        if (die || !IsInsideTree()) 
            return;
        // Moves by the difference from the previous tween value, then updates that value.
        ApplyRelativeMotionX(value, ref previousTweenX);
    }
    public override void DieEntered()
    {
        // The head tween is killed and jump motion reset, so a dying zombie stops hopping and
        // squashing.
        base.DieEntered();
        if (GodotObject.IsInstanceValid(_headTween))
            _headTween.Kill();
        isJump = false;
        pogoPlant = false;
        quake = false;
        ySpeed = 0;
    }

    public override void DamagePointReach(string damagePointName)
    {
        base.DamagePointReach(damagePointName);
        if (damagePointName == "Head")
        {
            if (GodotObject.IsInstanceValid(_squashHead))
            {
                // The head falls off as a damage part with a random horizontal component between
                // -100 and 100, and the live head is hidden.
                DamagePartCreate("Head", _squashHead, new Vector2(GD.RandRange(-100, 100), -300), false, new Vector2(-25f, -30f));
                _squashHead.Visible = false;
            }
        }
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        // Neither command does anything beyond the base handling.
        switch (command)
        {
            case "pogo":
                break;
            case "jump_check":
                break;
        }
    }

    public override bool CanBlock()
    {
        // Blocks only while the pogo remains and no hop or push tween is running.
        if (GodotObject.IsInstanceValid(moveTween))
            return hasPogo && !moveTween.IsRunning();
        else
            return hasPogo;
    }

    public override string BlockType()
    {
        return "Jump";
    }

    /// <summary>
    /// The head's sprite state, position, offset and rotation are saved so a squash can resume
    /// mid-flight.
    /// </summary>
    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["isJump"] = isJump,
            ["hasPogo"] = hasPogo,
            ["pogoPlant"] = pogoPlant,
            ["jumpToPos"] = jumpToPos,
            ["jumpWait"] = jumpWait,
            ["quake"] = quake,
            ["squashActive"] = IsSquashing,
            ["squashWait"] = _squashWait,
            ["squashPosition"] = _squashPosition,
            ["headLandingOffset"] = _headLandingOffset,
            ["headState"] = GodotObject.IsInstanceValid(_squashHead) ? _squashHead.ExportSpriteSave() : new Godot.Collections.Dictionary(),
            ["headPosition"] = GodotObject.IsInstanceValid(_squashHead) ? _squashHead.Position : Vector2.Zero,
            ["headOffset"] = GodotObject.IsInstanceValid(_squashHead) ? _squashHead.offset : Vector2.Zero,
            ["headRotation"] = GodotObject.IsInstanceValid(_squashHead) ? _squashHead.Rotation : 0f
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        isJump = data.GetValueOrDefault("isJump", isJump).AsBool();
        hasPogo = data.GetValueOrDefault("hasPogo", hasPogo).AsBool();
        pogoPlant = data.GetValueOrDefault("pogoPlant", pogoPlant).AsBool();
        jumpToPos = data.GetValueOrDefault("jumpToPos", jumpToPos).AsDouble();
        jumpWait = System.Math.Max(0, data.GetValueOrDefault("jumpWait", jumpWait).AsInt32());
        quake = data.GetValueOrDefault("quake", quake).AsBool();
        // Squash values fall back to zero when missing, not to current values; jumpWait is clamped
        // to be non-negative.
        _squashWait = data.GetValueOrDefault("squashWait", 0.0).AsDouble();
        _squashPosition = data.GetValueOrDefault("squashPosition", Vector2.Zero).AsVector2();
        _headLandingOffset = data.GetValueOrDefault("headLandingOffset", Vector2.Zero).AsVector2();
        _squashRestored = data.GetValueOrDefault("squashActive", false).AsBool();
        // A saved active squash detaches the head and restores its pose, and the Entered handlers
        // then skip recomputing.
        if (_squashRestored && GodotObject.IsInstanceValid(_squashHead))
        {
            DetachSquashHead();
            if (data.ContainsKey("headState"))
                _squashHead.ImportSpriteSave(data["headState"].AsGodotDictionary());
            _squashHead.Position = data.GetValueOrDefault("headPosition", _squashHead.Position).AsVector2();
            _squashHead.offset = data.GetValueOrDefault("headOffset", _squashHead.offset).AsVector2();
            _squashHead.Rotation = data.GetValueOrDefault("headRotation", 0f).AsSingle();
        }
    }

    protected override void OnAuthoritativeMainStateRestored(StateMachineSnapshot snapshot, bool remote)
    {
        base.OnAuthoritativeMainStateRestored(snapshot, remote);
        // After an authoritative restore the flag is cleared, so later Entered calls take the
        // fresh path.
        _squashRestored = false;
    }

    public override void Block(TowerDefenseCharacter target)
    {
        // The attacker takes 100 damage and this zombie bounces up at -500, ending any planned
        // hop.
        pogoPlant = false;
        ySpeed = -500;
        target.Hurt(100, true);

        moveTween = CreateTween();
        moveTween.SetEase(Tween.EaseType.Out);
        moveTween.SetTrans(Tween.TransitionType.Cubic);
        var moveStartX = GetLogicalGlobalPosition().X;
        var previousMoveX = moveStartX;
        // Slides 1.5 grids along scale X over 2 s; with an 80 px grid and scale 1 that is +120 px.
        moveTween.TweenMethod(Callable.From((float value) => SetPogoTweenX(value, ref previousMoveX)), moveStartX, moveStartX + TowerDefenseManager.Instance.GetMapGridSize().X * 1.5 * Scale.X, 2);

        AudioManager.Instance.AudioPlay("Bonk", AudioManagerEnum.TYPE.SFX, 0.0, isRandomPitch: true);
    }

}
