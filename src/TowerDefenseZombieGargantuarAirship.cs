/*
 * An airship zombie moves along its lane carrying up to four imp passengers, dropping one on a
 * balloon after each randomized wait and spilling the rest as ground imps when it dies. A 7–10
 * second "Release" timer arms _releaseReady. WalkProcessing, or a finished Smash clip, then calls
 * Fire. The "throw" animation event spawns the passenger, and the Throw clip's completion restarts
 * the timer. A death plays the Death clip, whose completion runs Crash. Crash releases any
 * remaining passengers, spawns an explosion and destroys the node. Passenger count, release flags
 * and a revision counter go out through save and network export, and passengers spawn only where
 * gameplay authority holds.
 */
using Godot;
using Godot.Collections;


[Tool]
[GlobalClass]
public partial class TowerDefenseZombieGargantuarAirship : TowerDefenseZombieGargantuarBase
{
    private CharacterTimerComponent _timer;
    /// <summary>
    /// Armed by the Release timer and cleared when Fire is started, either from WalkProcessing or
    /// after a Smash clip finishes.
    /// </summary>
    private bool _releaseReady;
    /// <summary>
    /// Lets a single throw cycle release at most one passenger even if several "throw" events
    /// arrive; reset to false each time Fire starts.
    /// </summary>
    private bool _releaseCommitted;
    private bool _crashed;
    /// <summary>
    /// Bumped on each change to passenger or release state and returned by
    /// GetNetworkSpecialStateRevision, so synced peers can tell that the exported state changed.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Starts full at four; ImportVariantSave clamps restored values into 0–4.
    /// </summary>
    private int _passengers = 4;
    /// <summary>
    /// Distance in world X within which the airship counts as already centered over its smash
    /// target.
    /// </summary>
    private const float SmashCenterTolerance = 0.5f;
    private static PackedScene _explosion;
    private static PackedScene Explosion { get => _explosion ??= GD.Load<PackedScene>("uid://c4ktneih00rlt"); }
    protected override bool UsesEquippedBrainRetreatMovement => true;
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }
        _timer = componentManager.GetRuntime<CharacterTimerComponent>();
        _timer.OnTimeout += TimerTimeout;
        // The first release is only scheduled with gameplay authority and when no progress restore
        // is in flight.
        if (!IsProgressRestoreInFlight && TowerDefenseManager.HasGameplayAuthority)
        {
            _timer.Run("Release", GD.RandRange(7.0, 10.0));
        }
    }

    public override void _ExitTree()
    {
        // The handler is detached only while the timer component is not yet released.
        if (_timer?.IsReleased == false)
            _timer.OnTimeout -= TimerTimeout;
        base._ExitTree();
    }

    private void TimerTimeout(string timerName)
    {
        // The timeout only arms a release; the drop itself starts on the next WalkProcessing pass
        // or Smash completion.
        if (timerName == "Release" && TowerDefenseManager.HasGameplayAuthority && _passengers > 0)
        {
            _releaseReady = true;
            _revision++;
        }
    }
    public override void WalkEntered()
    {
        if (IsProgressRestoreInFlight)
            return;
        sprite.SetAnimation("Idle", true, 0);
    }
    public override void WalkProcessing(double delta)
    {
        sprite.timeScale = timeScale;
        if (!TowerDefenseManager.HasGameplayAuthority || die || sprite.pause || !CanRunAbility())
            return;
        var frame = TowerDefenseProcessModeDispatch.CurrentPhysicsFrame;
        var globalPosition = GetGlobalPositionForPhysicsFrame(frame);
        // Example: at delta 0.016, timeScale 1, both scales 1 and forward playback, step = -(12 ×
        // 0.016) = -0.192. Reversed playback or a negative scale flips the sign.
        var step = -(float)(12 * delta * timeScale * transformPoint.Scale.X * Scale.X * (sprite.playBack ? -1 : 1));
        // Outside the battlefield or while clock movement is active, the airship just keeps moving
        // and never fires or attacks.
        if (IsInsideComponentBattlefield && !IsZombieClockMovementActive())
        {
            // An armed release takes priority over attacking and holds the airship in place for
            // this frame.
            if (_releaseReady && _passengers > 0)
            {
                _releaseReady = false;
                _releaseCommitted = false;
                _revision++;
                Fire();
                return;
            }

            if (attackComponent?.IsReleased == false && attackComponent.CanAttack())
            {
                // The airship keeps walking until it is centered over the target, and Attack
                // starts only once no further approach is needed.
                if (TryWalkToSmashTargetCenter(ref globalPosition, step, frame))
                {
                    return;
                }

                Attack();
                return;
            }
        }
        globalPosition.X += step;
        SetGlobalPositionForPhysicsFrame(globalPosition, frame);
        gridPos = TowerDefenseManager.Instance.GetMapGridPos(globalPosition);
    }
    private bool TryWalkToSmashTargetCenter(ref Vector2 position, float step, ulong frame)
    {
        // A near-zero step, for example when timeScale is 0, cannot close any gap, so the caller
        // attacks at once.
        if (Mathf.Abs(step) <= 0.0001f)
        {
            return false;
        }

        var target = attackComponent?.target;
        if (!GodotObject.IsInstanceValid(target) || target.isDestroy || target.IsDie())
        {
            return false;
        }

        var targetX = target.GetLogicalGlobalPosition().X;
        var delta = targetX - position.X;
        // The airship walks only if the target lies ahead in its direction of travel by more than
        // the tolerance. With step -0.2, position 100 and target 99.3: delta is -0.7, which is
        // below -0.5, so it walks to 99.8. With target 99.7 it returns false.
        var shouldWalkTowardTarget = step < 0 ? delta < -SmashCenterTolerance : delta > SmashCenterTolerance;
        if (!shouldWalkTowardTarget)
        {
            return false;
        }

        // MoveToward stops at targetX, so the airship never overshoots the target.
        position.X = Mathf.MoveToward(position.X, targetX, Mathf.Abs(step));
        SetGlobalPositionForPhysicsFrame(position, frame);
        gridPos = TowerDefenseManager.Instance.GetMapGridPos(position);
        return true;
    }


    public override void AnimeEvent(string command, Variant argument)
    {
        // No passenger leaves once dying; the remaining passengers are handled by Crash or
        // DestroySet.
        if (die || nearDie)
            return;
        
        base.AnimeEvent(command, argument);
        if (command != "throw" || _releaseCommitted || _passengers <= 0 || !TowerDefenseManager.HasGameplayAuthority)
            return;

        _releaseCommitted = true;
        _passengers--;
        _revision++;
        // A balloon imp spawns at the airship's current logical position.
        ReleasePassenger(true, GetLogicalGlobalPosition());

        if (_passengers <= 0)
        {
            HidePassengerLayers();
        }
    }

    private void HidePassengerLayers()
    {
        if (!GodotObject.IsInstanceValid(sprite))
        {
            return;
        }

        // Passing these imp layer names to SetFliters with false removes the passenger art, so the
        // sprite matches an empty airship.
        sprite.SetFliters(new Array
        {
            "Zombie_imp_body1",
            "Zombie_imp_body2",
            "Zombie_imp_innerarm_lower",
            "Zombie_imp_innerarm_upper",
            "Zombie_imp_innerleg_foot",
            "Zombie_imp_innerleg_lower",
            "Zombie_imp_innerleg_upper",
            "Zombie_imp_outerarm_upper",
            "Zombie_outerarm_lower",
            "Zombie_imp_outerleg_foot",
            "Zombie_imp_outerleg_lower",
            "Zombie_imp_outerleg_upper",
            "imp_body1_2",
            "head1_2",
            "head2_2",
            "anim_head1",
            "anim_head2",
        }, false);
    }

    public override void AnimeCompleted(string clip)
    {
        // Completing the Death clip while dead goes to Crash and skips the base completion
        // handling.
        if (die && clip == "Death")
        {
            Crash();
            return;
        }

        base.AnimeCompleted(clip);
        // A release armed during a smash waits until the Smash clip ends.
        if (!die && clip == "Smash" && _releaseReady && _passengers > 0 && TowerDefenseManager.HasGameplayAuthority)
        {
            _releaseReady = false;
            _releaseCommitted = false;
            _revision++;
            Fire();
        }
        // The next release is scheduled only after a Throw clip finishes, so the cycle repeats
        // while passengers remain.
        if (!die && clip == "Throw" && _passengers > 0 && TowerDefenseManager.HasGameplayAuthority)
        {
            _timer.Run("Release", GD.RandRange(7.0, 10.0));
        }
    }

    private void ReleasePassenger(bool balloon, Vector2 position)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }

        var packetName = balloon ? "ZombieBalloonImp" : "ZombieImp";
        var config = TowerDefenseManager.GetPacketConfig(packetName);
        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(config) || !GodotObject.IsInstanceValid(characterNode))
            return;

        var gridPosition = TowerDefenseManager.Instance.GetMapGridPos(GetLogicalGlobalPosition());
        // X comes from the caller, while Y snaps to the plant position of the airship's current
        // lane cell.
        var spawnGlobalPosition = new Vector2(position.X, TowerDefenseManager.GetMapCellPlantPos(gridPosition).Y);
        TowerDefenseCharacter zombie;
        var ownerAccountId = EconomyOwnerAccountId;
        // Without a valid economy owner, the spawn uses a default account.
        if (!ownerAccountId.IsValid)
            zombie = config.Create(characterNode.ToLocal(spawnGlobalPosition), gridPosition, balloon ? TowerDefenseZombieBalloonImp.balloonHeight : groundHeight, new EconomyAccountId(), this);
        else
            zombie = config.Create(EconomyOwnerAccountId, characterNode.ToLocal(spawnGlobalPosition), gridPosition, balloon ? TowerDefenseZombieBalloonImp.balloonHeight : groundHeight, this);
        if (!GodotObject.IsInstanceValid(zombie))
            return;

        if (zombie is TowerDefenseZombieBalloonImp balloonImp)
            balloonImp.emerging = true;
        zombie.EnableComponentGameplayUntilBattlefieldEntry();
        // The child is added deferred, and the calls queued after it run once the zombie is in the
        // tree, in queue order.
        characterNode.CallDeferred(Node.MethodName.AddChild, zombie);
        zombie.CallDeferred(nameof(SetHitpointAndScale), GetInheritedSpawnHitpointScale(zombie), GetInheritedSpawnVisualScale(zombie));
        // The effective camp is DeathCamp unless that is NOONE, in which case it is the current
        // camp; passengers of an ENEMY-side airship spawn hypnotized.
        if ((DeathCamp != TowerDefenseEnum.CHARACTER_CAMP.NOONE ? DeathCamp : camp) == TowerDefenseEnum.CHARACTER_CAMP.ENEMY)
            zombie.EnsureSpawnHypnosis(true);
        zombie.CallDeferred(nameof(WalkReady));
        // The published spawn options mirror the local setup, so receivers reproduce the gating,
        // the walk-ready call and the balloon emerge state.
        TowerDefenseManager.PublishSpawnedCharacter(packetName, zombie, true, 0, false, "", new Dictionary
        {
            ["component_gameplay_until_battlefield_entry"] = true,
            ["walk_ready_after_spawn"] = true,
            ["emerging"] = balloon,
        });
    }

    private void Crash()
    {
        // Crash runs only once, even if Death completes again or Destroy re-enters.
        if (_crashed)
            return;

        _crashed = true;
        _revision++;
        ReleaseRemainingPassengers();
        AudioManager.Instance.AudioPlay("ZamboniExplosion", AudioManagerEnum.TYPE.SFX);
        var explosion = TowerDefenseManager.CreateEffectParticlesOnce(Explosion, gridPos);
        TowerDefenseManager.GetCharacterNode().AddChild(explosion);
        explosion.GlobalPosition = GetLogicalGlobalPosition();
        Hide();
        Destroy();
    }

    private void ReleaseRemainingPassengers()
    {
        if (!TowerDefenseManager.HasGameplayAuthority || suppressDeathrattles || _passengers == 0)
            return;

        // The count is copied and zeroed before the loop, so a later call from DestroySet or Crash
        // releases nothing more.
        var remaining = _passengers;
        _passengers = 0;
        _revision++;
        for (var i = 0; i < remaining; i++)
        {
            ReleasePassenger(false, GetLogicalGlobalPosition());
        }

        HidePassengerLayers();
    }

    public override void DestroySet()
    {
        base.DestroySet();
        // Passengers also spill on destroy paths that never reach Crash, under the same guards.
        ReleaseRemainingPassengers();
    }

    public override void DieEntered()
    {
        base.DieEntered();
        if (isExplode)
        {
            sprite.SetAnimation("Death", false, 0);
        }
    }

    public override void Destroy(bool freeInstance = true)
    {
        // An explosion or smash death is intercepted: the flags are cleared and the Death clip
        // plays, so Crash runs from AnimeCompleted. The Destroy call inside Crash then has
        // _crashed set and passes through to the base.
        if (freeInstance && die && !_crashed && !suppressDeathrattles && (isExplode || isSmash))
        {
            isExplode = false;
            isSmash = false;
            sprite.SetAnimation("Death", false, 0);
            return;
        }
        base.Destroy(freeInstance);
    }

    public override bool BlowBackAsGroundPhysique => true;

    /// <summary>
    /// Left empty, so a blow effect does nothing to the airship.
    /// </summary>
    public override void Blow()
    {
    }

    public override Dictionary ExportVariantSave()
    {
        return new Dictionary
        {
            ["passengers"] = _passengers,
            ["releaseReady"] = _releaseReady,
            ["releaseCommitted"] = _releaseCommitted,
            ["crashed"] = _crashed,
            ["revision"] = _revision,
        };
    }

    public override void ImportVariantSave(Dictionary data)
    {
        // Missing keys restore a full airship with cleared flags and revision 0.
        _passengers = Mathf.Clamp(data.GetValueOrDefault("passengers", 4).AsInt32(), 0, 4);
        _releaseReady = data.GetValueOrDefault("releaseReady", false).AsBool();
        _releaseCommitted = data.GetValueOrDefault("releaseCommitted", false).AsBool();
        _crashed = data.GetValueOrDefault("crashed", false).AsBool();
        _revision = data.GetValueOrDefault("revision", 0).AsInt32();
    }

    public override Dictionary ExportNetworkSpecialState()
    {
        // Network sync reuses the save dictionary, so both formats share the same keys.
        return ExportVariantSave();
    }

    public override void ImportNetworkSpecialState(Dictionary data)
    {
        ImportVariantSave(data);
    }

    public override int GetNetworkSpecialStateRevision()
    {
        return _revision;
    }

    public override void FinalizeProgressRestore()
    {
        base.FinalizeProgressRestore();
        // The passenger layers are hidden again because the restore does not pass through the
        // AnimeEvent or Crash paths that normally hide them.
        if (_passengers <= 0)
        {
            HidePassengerLayers();
        }
    }

}
