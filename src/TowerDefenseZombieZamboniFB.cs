/*
 * Drives a vehicle zombie through a staged state machine. It approaches the map and crosses the
 * ground's right edge, then waits ten scaled seconds before it plays the ready and start clips. It
 * then charges fast, crushes what it rams at short intervals and settles into a cruise. Each
 * state's Entered handler picks the clip, WalkProcessing handles movement, contact and timers, and
 * AnimeCompleted advances the clip-driven stages. A fatal wheel burst holds the explosion and the
 * replacement "ZombieFootball" spawn until the "Wheelie1" clip ends. A saved stage is replayed as
 * a restore event once walking begins.
 */
using Godot;

[Tool]
[GlobalClass]
public partial class TowerDefenseZombieZamboniFB : TowerDefenseZombie
{
    public double speed = 30;
    private static PackedScene _ZAMBONI_EXPLOSION;
    /// <summary>
    /// Loaded on first use and cached in a static field, so every instance shares one scene.
    /// </summary>
    private static PackedScene ZAMBONI_EXPLOSION => _ZAMBONI_EXPLOSION ??= GD.Load<PackedScene>("uid://dk2h0g0ivxl31");
    private GpuParticles2D _zamboniSmoke;
    private Marker2D _iceCapMarker;
    public bool audioPlay = false;
    private const string WalkStateId = "zombie.walk";
    /// <summary>
    /// These IDs are looked up with GetStateById and compared against CurrentStateHandle.StableId,
    /// so they must match the state machine's stable IDs.
    /// </summary>
    private const string StageApproach = "zombie.zambonifb.approach", StageReady = "zombie.zambonifb.ready", StageStart = "zombie.zambonifb.start", StageDash = "zombie.zambonifb.dash", StageImpact = "zombie.zambonifb.impact", StageDashOver = "zombie.zambonifb.dash_over", StageCruise = "zombie.zambonifb.cruise";
    private StateHandle _approachState, _readyState, _startState, _dashState, _impactState, _dashOverState, _cruiseState;
    private double _entryTime;
    private double _impactDelay;
    private int _hits;
    private string _impactTargetName = "";
    private bool _wheelBurst;
    private bool _puncturedThisHit;
    private bool _riderSpawned;
    private bool _riderDeferred;
    /// <summary>
    /// Bumped on each clip change and whenever the burst flag changes, and exposed through
    /// GetNetworkSpecialStateRevision.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Stage ID read from a save, cleared once a restore event has been sent.
    /// </summary>
    private string _pendingRestoreStage = "";
    /// <summary>
    /// Stops ToDrive from being sent more than once while the base walk state is current.
    /// </summary>
    private bool _driveRequested;
    private string Stage => CurrentStateHandle?.StableId ?? "";
    /// <summary>
    /// An empty stage means no state handle is current, which counts as still approaching.
    /// </summary>
    private bool IsApproaching => Stage is StageApproach or WalkStateId or "";
    private bool IsCharging => Stage is StageStart or StageDash or StageImpact;
    /// <summary>
    /// Worked example with speed 30: dashing moves 150 units per scaled second and cruising moves
    /// 30, while approach before the border moves 30*0.25*2 = 15.
    /// </summary>
    private double MoveScale => Stage switch { StageStart or StageDash => 5.0, StageCruise => 1.0, _ => 0.25 };
    private double ClipScale => Stage switch { StageStart or StageDash => 5.0, StageCruise or StageReady or StageImpact or StageDashOver => 1.0, _ => 0.25 };
    /// <summary>
    /// Stages without a restore event, such as approach or walk, fall back to a plain ToDrive.
    /// </summary>
    private static string RestoreEvent(string stage) => stage switch { StageReady => "ToRestoreReady", StageStart => "ToRestoreStart", StageDash => "ToRestoreDash", StageImpact => "ToRestoreImpact", StageDashOver => "ToRestoreDashOver", StageCruise => "ToRestoreCruise", _ => "ToDrive" };
    public override void _Ready()
    {
        base._Ready();
        // In the editor no nodes or handlers are bound, and the null checks in _ExitTree rely on
        // that.
        if (Engine.IsEditorHint()) return;
        _zamboniSmoke = GetNode<GpuParticles2D>("%ZamboniSmoke");
        _iceCapMarker = GetNode<Marker2D>("%IceCapMarker");
        _approachState = StateMachine?.GetStateById(StageApproach);
        _readyState = StateMachine?.GetStateById(StageReady);
        _startState = StateMachine?.GetStateById(StageStart);
        _dashState = StateMachine?.GetStateById(StageDash);
        _impactState = StateMachine?.GetStateById(StageImpact);
        _dashOverState = StateMachine?.GetStateById(StageDashOver);
        _cruiseState = StateMachine?.GetStateById(StageCruise);
        if (_approachState != null) _approachState.Entered += ApproachEntered;
        if (_readyState != null) _readyState.Entered += ReadyEntered;
        if (_startState != null) _startState.Entered += StartEntered;
        if (_dashState != null) _dashState.Entered += DashEntered;
        // Impact reuses DashEntered, so the looping Dash clip keeps playing between crushes.
        if (_impactState != null) _impactState.Entered += DashEntered;
        if (_dashOverState != null) _dashOverState.Entered += DashOverEntered;
        if (_cruiseState != null) _cruiseState.Entered += CruiseEntered;
    }
    public override void _ExitTree()
    {
        if (_approachState != null) _approachState.Entered -= ApproachEntered;
        if (_readyState != null) _readyState.Entered -= ReadyEntered;
        if (_startState != null) _startState.Entered -= StartEntered;
        if (_dashState != null) _dashState.Entered -= DashEntered;
        if (_impactState != null) _impactState.Entered -= DashEntered;
        if (_dashOverState != null) _dashOverState.Entered -= DashOverEntered;
        if (_cruiseState != null) _cruiseState.Entered -= CruiseEntered;
        base._ExitTree();
    }
    private void ApproachEntered() => PlayStage("Drive", true);
    private void ReadyEntered() => PlayStage("Ready", false);
    private void StartEntered() => PlayStage("Start", false);
    private void DashEntered() => PlayStage("Dash", true);
    private void DashOverEntered() => PlayStage("DashOver", false);
    private void CruiseEntered() => PlayStage("Drive", true);
    private void PlayStage(string clip, bool loop)
    {
        _revision++;
        this.sprite.SetAnimation(clip, loop, 0d);
    }
    public override void WalkEntered()
    {
        base.WalkEntered();
        // A pending restore from a save takes priority over the normal drive request.
        if (ApplyPendingRestoreStage()) return;
        RequestDrive();
    }
    private void RequestDrive()
    {
        if (_driveRequested || _pendingRestoreStage.Length > 0) return;
        if (Stage is WalkStateId or "")
        {
            _driveRequested = true;
            SendStateEvent("ToDrive");
        }
    }
    private bool ApplyPendingRestoreStage()
    {
        if (_pendingRestoreStage.Length == 0) return false;
        string restoreStage = _pendingRestoreStage;
        _pendingRestoreStage = "";
        // When the machine is already in the saved stage, this returns false so the caller carries
        // on as usual.
        if (Stage == restoreStage) return false;
        _driveRequested = true;
        SendStateEvent(RestoreEvent(restoreStage));
        return true;
    }
    public override void WalkProcessing(double delta)
    {
        if (ApplyPendingRestoreStage()) return;
        // While still in the base walk state, the flag is reset every frame so ToDrive is resent
        // until the machine leaves walk.
        if (Stage is WalkStateId or "")
        {
            _driveRequested = false;
            RequestDrive();
            return;
        }
        // Sprite speed follows the stage and is set before the early return, so replicas and
        // paused copies animate at the right rate too.
        this.sprite.timeScale = this.timeScale * (float)ClipScale;
        if (IsRemoteNetworkReplica || this.sprite.pause || this.timeScale <= 0d || this.die) return;
        var manager = TowerDefenseManager.Instance;
        var position = GetLogicalGlobalPosition();
        bool left_border = position.X <= manager.GetMapGroundRight();
        if (left_border && !audioPlay)
        {
            AudioManager.Instance.AudioPlay("Zamboni", AudioManagerEnum.TYPE.SFX);
            this.audioPlay = true;
        }

        if (!this.instance.hypnoses)
        {
            // Each frame, unless hypnotized, this publishes the ice-cap marker position for this
            // row.
            manager.SetIceCapPos(this.gridPos.Y, GetLogicalGlobalPosition(this._iceCapMarker));
        }
        // Entry time only accumulates while approaching past the edge. At timeScale 1 and 60
        // frames per second, ToReady fires after about 600 frames.
        if (IsApproaching & left_border)
        {
            _entryTime += delta * timeScale;
            if (_entryTime >= 10) { SendStateEvent("ToReady"); return; }
        }
        // Ready and dash-over hold position, and AnimeCompleted moves them on when their clips
        // finish.
        if (Stage is StageReady or StageDashOver) return;
        if (Stage == StageImpact)
        {
            // During impact the target is crushed again each time the scaled delay runs out, and
            // Crush resets the delay to 0.12.
            _impactDelay -= delta * timeScale;
            if (_impactDelay <= 0) ContinueImpact();
            return;
        }
        bool charging = Stage is StageStart or StageDash;
        if (attackComponent.CanAttackOnContact())
        {
            TowerDefenseCharacter contactTarget = attackComponent.target;
            // A contact spike, when present, replaces the attack target.
            contactTarget = attackComponent.GetContactSpike(contactTarget) ?? contactTarget;
            if (GodotObject.IsInstanceValid(contactTarget) && !contactTarget.IsEffectImmune && CanTarget(contactTarget))
            {
                if (charging)
                {
                    // The target is kept by node name so ContinueImpact can look it up again, and
                    // so it can be saved.
                    _impactTargetName = contactTarget.Name.ToString();
                    _hits = 0;
                    AudioManager.Instance.AudioPlay("BowlingImpact", AudioManagerEnum.TYPE.SFX);
                    SendStateEvent("ToImpact");
                }
                Crush(contactTarget);
                // A charging hit stops movement for this frame. Outside a charge the vehicle
                // crushes and keeps rolling unless it died.
                if (charging || die) return;
            }
        }
        // The X axis sign of the transform flips direction for mirrored facing, playBack reverses
        // it, and movement doubles before the ground edge. Example: speed 30, delta 1/60,
        // timeScale 1, cruising past the edge and facing positive gives 0.5 units left per frame.
        position.X -= (float)(speed * delta * timeScale * MoveScale * (left_border ? 1 : 2) * Mathf.Sign(transformPoint.GlobalTransform.X.X) * (this.sprite.playBack ? -1 : 1));
        SetLogicalGlobalPosition(position);
    }
    private void ContinueImpact()
    {
        var target = TowerDefenseManager.GetCharacterNode().GetNodeOrNull<TowerDefenseCharacter>(_impactTargetName);
        // The impact ends with ToDashOver if any check fails: a missing, destroyed, dead, immune,
        // untargetable or unreachable target.
        if (!GodotObject.IsInstanceValid(target) || target.isDestroy || target.IsDie() || target.IsEffectImmune || !CanTarget(target) || !attackComponent.IsCurrentTargetReachable(target))
        {
            SendStateEvent("ToDashOver");
            return;
        }
        Crush(target);
    }
    private void Crush(TowerDefenseCharacter target)
    {
        attackComponent.target = target;
        // Armor-flagged targets count as spiked. They deal their spikeHurt, when non-negative, and
        // burst a wheel instead of being smashed.
        bool spiked = (target.instance.physiqueTypeFlags & CharacterPhysiqueType.Armor) != 0;
        _puncturedThisHit = false;
        if (spiked)
        {
            if (target.instance.spikeHurt >= 0) attackComponent.HurtContactSpike(target, target.instance.spikeHurt);
            BurstWheel();
        }
        else attackComponent.SmashCurrentTarget(((TowerDefenseZombieConfig)config).smashAttack);
        // Hits are counted only while in impact and alive. After the third hit, ToDashOver is sent
        // only if that hit did not puncture a wheel.
        if (Stage != StageImpact || die || instance.die) return;
        _hits++;
        _impactDelay = 0.12;
        if (_hits >= 3 && !_puncturedThisHit) SendStateEvent("ToDashOver");
    }

    public override void BurstWheel()
    {
        if (!TowerDefenseManager.HasGameplayAuthority || die || instance.die || IsEffectImmune) return;
        _puncturedThisHit = true;
        _wheelBurst = true;
        // Damage is a fraction of hitpointsSave. With hitpointsSave 1000, a burst while charging
        // deals 400, and otherwise it deals 1000.
        Hurt(instance.hitpointsSave * (IsCharging ? 0.4 : 1.0), true, new Vector2(), true, -1);
        // If the vehicle survives, the flag is cleared. If it dies, the flag stays set so
        // HitpointsEmpty and AnimeCompleted take the wheelie path, and the revision is bumped so
        // the change is exported.
        if (!instance.die && !die) _wheelBurst = false;
        else _revision++;
    }

    public override void HitpointsEmpty()
    {
        // A death that is not an explosion is treated as a wheel burst, so the effect waits for
        // the wheelie clip.
        if (!_wheelBurst && !isExplode)
        {
            _wheelBurst = true;
            _revision++;
        }
        base.HitpointsEmpty();
        // With the burst flag set, the explosion effect and Destroy are left to AnimeCompleted on
        // "Wheelie1".
        if (_wheelBurst) return;
        if (!isExplode) { CreateEffect(); Destroy(true); }
        else spritePause = true;
    }
    public override void DamagePointReach(string damangePointName)
    {
        base.DamagePointReach(damangePointName);
        // The speed drops at each damage point, from 30 to 25 to about 16.67, and smoke is shown
        // at the third.
        if (damangePointName == "DamagePoint2") { speed /= 1.2; }
        else if (damangePointName == "DamagePoint3") { speed /= 1.5; _zamboniSmoke.Visible = true; }
    }

    public override void AnimeCompleted(string clip)
    {
        // The end of the wheelie clip after a burst plays the effect, spawns any deferred rider
        // and, except on replicas, destroys the vehicle.
        if (clip == "Wheelie1" && _wheelBurst)
        {
            CreateEffect();
            if (_riderDeferred) { _riderDeferred = false; SpawnRider(); }
            if (!IsRemoteNetworkReplica) Destroy(true);
            return;
        }
        base.AnimeCompleted(clip);
        if (IsRemoteNetworkReplica || die) return;
        // Clip-driven progression runs Ready to Start to Dash, and DashOver to Cruise, while
        // replicas wait for the owner's state.
        if (Stage == StageReady && clip == "Ready") SendStateEvent("ToStart");
        else if (Stage == StageStart && clip == "Start") SendStateEvent("ToDash");
        else if (Stage == StageDashOver && clip == "DashOver") SendStateEvent("ToCruise");
    }

    public override void SpawnDeathReplacement()
    {
        if (_riderSpawned || suppressDeathrattles || !TowerDefenseManager.HasGameplayAuthority) return;
        // After a wheel burst the rider is deferred until the wheelie clip finishes.
        if (_wheelBurst) _riderDeferred = true;
        else SpawnRider();
    }

    private void SpawnRider()
    {
        // The guards are repeated because AnimeCompleted also calls this path.
        if (_riderSpawned || suppressDeathrattles || !TowerDefenseManager.HasGameplayAuthority) return;
        var rider = TowerDefenseManager.GetPacketConfig("ZombieFootball")?.Create(GetLogicalGlobalPosition(), gridPos,
            groundHeight, EconomyOwnerAccountId, this);
        if (!GodotObject.IsInstanceValid(rider)) return;
        _riderSpawned = true;
        // Hypnosis is captured now because the callback runs deferred.
        bool hypnotized = !UsesSandboxTeams && IsHypnotizedForSpawn;
        InheritSandboxTeam(rider);
        var characters = TowerDefenseManager.GetCharacterNode();
        // The rider is added on a deferred call. If the character node is gone or queued for
        // deletion, the rider is freed instead of being added.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(rider) || rider.isDestroy) return;
            if (!GodotObject.IsInstanceValid(characters) || characters.IsQueuedForDeletion()) { rider.Free(); return; }
            characters.AddChild(rider);
            if (hypnotized) rider.EnsureSpawnHypnosis(true);
            (rider as TowerDefenseZombie)?.WalkReady();
            TowerDefenseManager.PublishSpawnedCharacter("ZombieFootball", rider, true, rider.groundHeight, false, "", new Godot.Collections.Dictionary { ["walk_ready_after_spawn"] = true });
        }).CallDeferred();
    }
    private void CreateEffect()
    {
        AudioManager.Instance.AudioPlay("ZamboniExplosion", AudioManagerEnum.TYPE.SFX);
        ViewManager.Instance.CameraShake(new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1)), 5, 0.05, 4);
        var node = TowerDefenseManager.GetCharacterNode();
        var position = GetLogicalGlobalPosition();
        // The fast one-shot scene path comes first, with manually positioned particles as the
        // fallback.
        if (!TowerDefenseManager.TryCreateEffectSceneOnceFast(ZAMBONI_EXPLOSION, node, gridPos, position))
        {
            var particles = TowerDefenseManager.CreateEffectParticlesOnce(ZAMBONI_EXPLOSION, gridPos);
            particles.GlobalPosition = position;
            node.AddChild(particles);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var data = new Godot.Collections.Dictionary();
        // The stage is saved as its stable ID, and import replays it through RestoreEvent instead
        // of entering the state directly.
        data["stage"] = Stage;
        data["entry"] = _entryTime;
        data["impactDelay"] = _impactDelay;
        data["hits"] = _hits;
        data["impactTarget"] = _impactTargetName;
        data["wheelBurst"] = _wheelBurst;
        data["riderSpawned"] = _riderSpawned;
        data["speed"] = speed;
        data["audio"] = audioPlay;
        return data;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        base.ImportVariantSave(data);
        // The stage is held as pending and applied by WalkEntered or WalkProcessing.
        _pendingRestoreStage = data.GetValueOrDefault("stage", "").AsString();
        _entryTime = data.GetValueOrDefault("entry", 0d).AsDouble();
        _impactDelay = data.GetValueOrDefault("impactDelay", 0d).AsDouble();
        _hits = data.GetValueOrDefault("hits", 0).AsInt32();
        _impactTargetName = data.GetValueOrDefault("impactTarget", "").AsString();
        _wheelBurst = data.GetValueOrDefault("wheelBurst", false).AsBool();
        _riderSpawned = data.GetValueOrDefault("riderSpawned", false).AsBool();
        speed = data.GetValueOrDefault("speed", 30d).AsDouble();
        audioPlay = data.GetValueOrDefault("audio", false).AsBool();
    }
    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        // Only the burst flag is exported here, and its changes are marked by _revision.
        return new Godot.Collections.Dictionary { ["wheelBurst"] = _wheelBurst };
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        _wheelBurst = data.GetValueOrDefault("wheelBurst", false).AsBool();
    }

    public override int GetNetworkSpecialStateRevision() => _revision;
}
