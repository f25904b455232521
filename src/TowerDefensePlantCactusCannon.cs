/*
 * A tower-defense plant that arms itself in stages, then runs three repeating timers once armed.
 * The "Check" timer picks a target, "Main" readies the heavy shot, and "Drone" starts short bursts
 * from a drone sprite. The main shot plays the Fire animation. Its "fire" event sends a shell
 * visual to the aim point, and on arrival it bursts 36 spikes and deals area damage there. A
 * separate crosshair sprite follows the target and is hidden after a confirmed hit leaves no new
 * target. All state is exported for saves and network sync, and `_revision` counts every change.
 */
using System;
using Godot;

[Tool]
[GlobalClass]
public partial class TowerDefensePlantCactusCannon : TowerDefensePlant
{
    /// <summary>
    /// Its timeouts are routed to TimerTimeout by name: "Main", "Check" or "Drone".
    /// </summary>
    private CharacterTimerComponent _timer;
    private AdobeAnimateSpriteBase _drone;
    /// <summary>
    /// Crosshair sprite; its GlobalPosition is set every frame from `_crosshairPos`.
    /// </summary>
    private AdobeAnimateSpriteBase _targetSprite;
    private Marker2D _mainMarker;
    private Marker2D _droneMarker;
    private TowerDefenseCharacter _target;
    /// <summary>
    /// Node name of the target, kept so save and network restore can find the node again through
    /// RestoreTarget.
    /// </summary>
    private string _targetName = "";
    /// <summary>
    /// 0 while playing UnarmedIdle, 1 while playing Charge, 2 once armed; TimerTimeout does nothing
    /// below stage 2.
    /// </summary>
    private int _entryStage;
    private bool _mainReady;
    /// <summary>
    /// True from TryMainFire until the Fire clip completes; `_mainFired` allows only one shell per
    /// Fire clip.
    /// </summary>
    private bool _firing;
    private bool _mainFired;
    /// <summary>
    /// Clips left in the current drone burst; a burst starts at 2 and counts down in
    /// DroneAnimeCompleted.
    /// </summary>
    private int _droneShots;
    private bool _droneShotFired;
    /// <summary>
    /// Incremented on every state change and reported by GetNetworkSpecialStateRevision.
    /// </summary>
    private int _revision;
    /// <summary>
    /// Vector2.Zero means "unset", so the next show snaps the crosshair onto the target instead of
    /// sliding from the origin.
    /// </summary>
    private Vector2 _crosshairPos;
    private bool _crosshairShown;
    /// <summary>
    /// Set when a confirmed hit or a Check finds no target; it keeps the crosshair hidden until a
    /// new target or shot clears it.
    /// </summary>
    private bool _crosshairHiddenByHit;
    /// <summary>
    /// Seconds after the fire event during which hurt events on the target count as crosshair hits;
    /// set to 2 and decayed in IdleProcessing.
    /// </summary>
    private double _shotHitWindow;
    /// <summary>
    /// Captured when the shot starts, so the shell lands where the target was then, not where it is
    /// later.
    /// </summary>
    private Vector2 _shotAimPos;
    private bool _shotAimValid;
    /// <summary>
    /// Sign factor that mirrors X comparisons for the plant's facing.
    /// </summary>
    private float Facing => FireComponent.GetProjectileFacing(this);

    /// <summary>
    /// Of this data, this class reads only scale (for the shell visual) and baseDamage (in
    /// ExplodeAt).
    /// </summary>
    private readonly TowerDefenseProjectileCreateData _shell = new TowerDefenseProjectileCreateData("Spike")
    {
        baseDamage = 1000,
        scale = new Vector2(1.8f, 1.8f),
        size = new Vector2(27, 18),
        collisionFlags = ShellCollisionFlags,
        fireMethodFlags = 1,
        overrideRotateFollowVelocity = true,
        rotateFollowVelocity = true,
        rangeOverride = true,
        useRange = true,
        rangeSize = new Vector2(0.5f, 0.5f),
        hitPesontage = 1
    };

    /// <summary>
    /// Data for the 36 burst spikes; a penetrateNum of 100000 lets each spike pass through almost
    /// any number of targets.
    /// </summary>
    private readonly TowerDefenseProjectileCreateData _spike = new TowerDefenseProjectileCreateData("Spike")
    {
        collisionFlags = SpikeCollisionFlags,
        baseDamage = 20,
        damageFlags = 2,
        fireMethodFlags = 5,
        overridePenetrateNum = true,
        penetrateNum = 100000
    };

    /// <summary>
    /// Same as the burst spikes, but each drone spike penetrates only 3 targets.
    /// </summary>
    private readonly TowerDefenseProjectileCreateData _droneSpike = new TowerDefenseProjectileCreateData("Spike")
    {
        collisionFlags = SpikeCollisionFlags,
        baseDamage = 20,
        damageFlags = 2,
        fireMethodFlags = 5,
        overridePenetrateNum = true,
        penetrateNum = 3
    };

    /// <summary>
    /// Lazily loaded on first access and cached statically, so all instances share one load.
    /// </summary>
    private static PackedScene _targetScene;
    private static PackedScene TargetScene => _targetScene ??= GD.Load<PackedScene>("uid://dbt83y3hm82ug");
    private static PackedScene _shellVisual;
    private static PackedScene ShellVisual => _shellVisual ??= GD.Load<PackedScene>("uid://cvg1cajrl4s4e");
    private static PackedScene _hitExplosion;
    private static PackedScene HitExplosion => _hitExplosion ??= GD.Load<PackedScene>("uid://bg73hxmb25bhs");
    private const int ShellCollisionFlags = 43;

    private const int SpikeCollisionFlags = 3;

    public override void _Ready()
    {
        base._Ready();
        // Editor and preview instances stop here, which leaves every field null; _ExitTree guards
        // for that.
        if (Engine.IsEditorHint() || editorPreviewMode) return;

        _timer = componentManager.GetRuntime<CharacterTimerComponent>();
        _timer.OnTimeout += TimerTimeout;
        _drone = sprite.GetNode<AdobeAnimateSpriteBase>("DroneRoot/Drone");
        _mainMarker = sprite.GetNode<Marker2D>("MainSlot/MainMarker");
        _droneMarker = _drone.GetNode<Marker2D>("MouthSlot/DroneMarker");
        _drone.OnAnimeEvent += DroneAnimeEvent;
        _drone.OnAnimeCompleted += DroneAnimeCompleted;
        // Parented under the shared character node when one exists, otherwise under the plant
        // itself.
        _targetSprite = TargetScene.Instantiate<AdobeAnimateSpriteBase>();
        _targetSprite.Visible = false;
        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (GodotObject.IsInstanceValid(characterNode)) characterNode.AddChild(_targetSprite);
        else AddChild(_targetSprite);
        _targetSprite.OnAnimeCompleted += TargetAnimeCompleted;

        // While a restore is in flight, the restored animation is left alone.
        if (!IsProgressRestoreInFlight) sprite.SetAnimation("UnarmedIdle");
    }

    public override void _ExitTree()
    {
        // The null-conditional yields null when `_timer` was never set, and null == false is
        // false, so nothing is unsubscribed.
        if (_timer?.IsReleased == false) _timer.OnTimeout -= TimerTimeout;
        DetachTargetEvents(_target);
        if (GodotObject.IsInstanceValid(_drone))
        {
            _drone.OnAnimeEvent -= DroneAnimeEvent;
            _drone.OnAnimeCompleted -= DroneAnimeCompleted;
        }

        if (GodotObject.IsInstanceValid(_targetSprite))
        {
            _targetSprite.OnAnimeCompleted -= TargetAnimeCompleted;
            // Freed explicitly, because it may live under the character node and would not be
            // freed along with the plant.
            _targetSprite.QueueFree();
        }

        base._ExitTree();
    }

    public override void IdleEntered()
    {
        if (IsProgressRestoreInFlight) return;
        // Resumes the clip for the current stage; only the stage 2 Idle is requested with true, as
        // every other Idle call here does.
        sprite.SetAnimation(_entryStage == 0 ? "UnarmedIdle" : _entryStage == 1 ? "Charge" : "Idle", _entryStage == 2);
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        // Clamped at zero so the window cannot go negative.
        if (_shotHitWindow > 0) _shotHitWindow = Math.Max(0, _shotHitWindow - delta);
        if (GodotObject.IsInstanceValid(_drone))
        {
            // The drone plays three times faster during a burst.
            _drone.timeScale = timeScale * (_droneShots > 0 ? 3 : 1);
            _drone.pause = sprite.pause;
        }
        if (!GodotObject.IsInstanceValid(_targetSprite)) return;
        bool ready = CanRunAbility() && IsTarget(_target);
        // The crosshair tracks only while not firing, so it stays on the aim point during a shot.
        if (!_firing && ready && !_crosshairHiddenByHit)
        {
            var center = _target.WorldHitRect.GetCenter();
            if (!_crosshairShown)
            {
                _crosshairShown = true;
                if (_crosshairPos == Vector2.Zero) _crosshairPos = center;
            }

            // Exponential smoothing: at delta 1/60 it closes about 17% of the gap each frame, and
            // any delta of 0.1 or more snaps it.
            _crosshairPos = _crosshairPos.Lerp(center, Mathf.Clamp((float)(delta * 10), 0, 1));
        }

        // Stays visible while firing, even though its position is frozen then.
        _targetSprite.Visible = CanRunAbility() && _crosshairShown && !_crosshairHiddenByHit;
        if (_targetSprite.Visible)
        {
            _targetSprite.GlobalPosition = _crosshairPos;
            // Drawn one layer above the target, within Godot's z-index range of -4096 to 4096;
            // 2048 is used when there is no target.
            _targetSprite.ZIndex = GodotObject.IsInstanceValid(_target)
                ? Mathf.Clamp(_target.ZIndex + 1, -4096, 4096)
                : 2048;
        }
    }

    private bool IsTarget(TowerDefenseCharacter target)
    {
        // Rejects, in order: ability check, craters, gravestones, bowling-base plants, items with
        // canCheck false, targets outside the battlefield, mask mismatch, and height.
        if (!CanTargetWithAbility(target)) return false;
        if (target is TowerDefenseCrater or TowerDefenseGravestone) return false;
        if (target is TowerDefensePlantBowlingBase) return false;
        if (target is TowerDefenseItem { canCheck: false }) return false;
        if (!target.IsInsideComponentBattlefield) return false;
        if (!CanCollision(target.instance.maskFlags)) return false;
        if (!CanTargetHeight(target)) return false;
        return true;
    }

    private TowerDefenseCharacter FindTarget(bool frontOnly = false, TowerDefenseCharacter exclude = null)
    {
        TowerDefenseCharacter found = null;
        foreach (var value in TowerDefenseManager.Instance.GetCampTarget(camp, true))
        {
            var candidate = value.AsGodotObject() as TowerDefenseCharacter;
            if (candidate == exclude || !IsTarget(candidate)) continue;
            // With frontOnly, only targets in the same row whose X offset times Facing is not
            // negative are kept; equal X counts as in front.
            if (frontOnly &&
                (candidate.gridPos.Y != gridPos.Y ||
                 (candidate.GetLogicalGlobalPosition().X - GetLogicalGlobalPosition().X) * Facing < 0))
                continue;
            // Keeps the best candidate according to PreferTarget.
            if (found == null || PreferTarget(candidate, found)) found = candidate;
        }

        return found;
    }

    private bool PreferTarget(TowerDefenseCharacter candidate, TowerDefenseCharacter current)
    {
        // Candidates with mask bit 2 win first, then higher hit points, then the smaller X*Facing.
        // With Facing 1, X 300 beats 500; with Facing -1, 500 beats 300.
        bool candidateElite = (candidate.instance.maskFlags & 2) != 0;
        bool currentElite = (current.instance.maskFlags & 2) != 0;
        if (candidateElite != currentElite) return candidateElite;
        double candidateHp = candidate.GetCurrentHitPoint(), currentHp = current.GetCurrentHitPoint();
        // Approximate equality keeps float noise from flipping the choice between equal-HP
        // targets.
        if (!Mathf.IsEqualApprox(candidateHp, currentHp)) return candidateHp > currentHp;
        return candidate.GetLogicalGlobalPosition().X * Facing < current.GetLogicalGlobalPosition().X * Facing;
    }

    private void TimerTimeout(string timerName)
    {
        // Timers start only in AnimeCompleted at stage 2 with authority; this check repeats both
        // conditions for every timeout.
        if (!TowerDefenseManager.HasGameplayAuthority || _entryStage != 2) return;
        if (!CanRunAbility())
        {
            // Keep the cycle alive while the ability is briefly unavailable.
            if (timerName == "Main")
            {
                // Main is not rescheduled here; the readiness persists, so the next Check that
                // finds the ability available fires through TryMainFire.
                _mainReady = true;
                _revision++;
            }
            else if (timerName == "Check") _timer.Run("Check", 0.2);
            else if (timerName == "Drone") _timer.Run("Drone", 1.5);
            return;
        }
        switch (timerName)
        {
            case "Main":
                _mainReady = true;
                // If no shot can start, Main stays stopped, and Check keeps calling TryMainFire
                // every 0.2 s until one does.
                TryMainFire();
                break;
            case "Check":
                // Retargets only between shots and only when the current target has become
                // invalid.
                if (!_firing && !IsTarget(_target))
                {
                    SetTarget(FindTarget());
                    if (!IsTarget(_target))
                    {
                        _crosshairShown = false;
                        _crosshairHiddenByHit = true;
                    }
                }

                TryMainFire();
                _timer.Run("Check", 0.2);
                break;
            case "Drone":
                // A burst starts only when no burst is running and some target is in front in this
                // row; each clip's "headFire" event fires one spike.
                if (_droneShots == 0 && FindTarget(true) != null)
                {
                    _droneShots = 2;
                    _droneShotFired = false;
                    _revision++;
                    _drone.SetAnimation("HeadFire", false);
                }

                _timer.Run("Drone", 1.5);
                break;
        }
    }

    private void SetTarget(TowerDefenseCharacter target)
    {
        // Returning early on the same target prevents subscribing its events twice.
        if (_target == target) return;
        DetachTargetEvents(_target);
        _target = target;
        _targetName = GodotObject.IsInstanceValid(target) ? target.Name.ToString() : "";
        AttachTargetEvents(target);
        if (GodotObject.IsInstanceValid(target))
        {
            _crosshairShown = true;
            _crosshairHiddenByHit = false;
            // An existing position is kept, so the crosshair slides from the old target to the new
            // one.
            if (_crosshairPos == Vector2.Zero) _crosshairPos = target.WorldHitRect.GetCenter();
        }

        _revision++;
    }

    private void AttachTargetEvents(TowerDefenseCharacter target)
    {
        if (!GodotObject.IsInstanceValid(target)) return;
        target.OnBodyHurt += TargetBodyHurt;
        target.OnArmorHurt += TargetArmorHurt;
        target.OnDestroy += TargetDestroyed;
    }

    private void DetachTargetEvents(TowerDefenseCharacter target)
    {
        if (!GodotObject.IsInstanceValid(target)) return;
        target.OnBodyHurt -= TargetBodyHurt;
        target.OnArmorHurt -= TargetArmorHurt;
        target.OnDestroy -= TargetDestroyed;
    }

    private void ConfirmCrosshairHit()
    {
        // Hurt from any source counts, but only inside the window; zeroing it first makes repeated
        // hits in one window act once.
        if (_shotHitWindow <= 0) return;
        _shotHitWindow = 0;
        // FindTarget may return the same target, in which case SetTarget does nothing and the
        // crosshair stays put.
        SetTarget(FindTarget());
        if (!IsTarget(_target))
        {
            _crosshairShown = false;
            _crosshairHiddenByHit = true;
        }

        _revision++;
    }

    private void PlayHitExplosion(Vector2 position)
    {
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (!GodotObject.IsInstanceValid(characterNode)) return;

        var explosion = TowerDefenseManager.CreateEffectParticlesOnce(HitExplosion, gridPos);
        if (!GodotObject.IsInstanceValid(explosion)) return;
        // Added to the tree first, then positioned globally.
        characterNode.AddChild(explosion);
        explosion.GlobalPosition = position;
    }

    private void TargetBodyHurt(int num) => ConfirmCrosshairHit();

    private void TargetArmorHurt(int num, Vector2 hitPosition) => ConfirmCrosshairHit();

    /// <summary>
    /// `_crosshairShown` is left as is; the next Check replaces the lost target.
    /// </summary>
    private void TargetDestroyed(TowerDefenseCharacter character)
    {
        if (character != _target) return;
        DetachTargetEvents(_target);
        _target = null;
        _targetName = "";
        _revision++;
    }

    private void TryMainFire()
    {
        // Needs the Main timeout, no shot in progress, and a valid target; otherwise the readiness
        // waits for the next Check.
        if (!_mainReady || _firing || !IsTarget(_target)) return;
        _mainReady = false;
        _firing = true;
        _mainFired = false;
        _shotAimValid = IsTarget(_target);
        if (_shotAimValid) _shotAimPos = _target.WorldHitRect.GetCenter();
        _crosshairShown = true;
        _crosshairHiddenByHit = false;
        _revision++;
        sprite.SetAnimation("Fire", false);
        // The cooldown runs from the start of the shot, so shots are at least 3 s apart.
        _timer.Run("Main", 3);
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        // Reacts only to the first "fire" event of the current Fire clip.
        if (command != "fire" || !_firing || _mainFired || !CanRunAbility()) return;
        _mainFired = true;
        _revision++;
        _crosshairHiddenByHit = false;
        _crosshairShown = true;
        // The crosshair state and hit window update on every peer; only the authority spawns the
        // shell.
        _shotHitWindow = 2;
        if (GodotObject.IsInstanceValid(_targetSprite)) _targetSprite.SetAnimation("Shooting", false);
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        if (!_shotAimValid) return;
        var from = GetLogicalGlobalPosition(_mainMarker);
        LaunchShell(from, _shotAimPos);
    }

    private async void LaunchShell(Vector2 from, Vector2 to)
    {
        // Flight speed is 500 px/s with a 0.06 s floor: 250 px takes 0.5 s, and 20 px gives 0.04
        // s, which is raised to 0.06 s.
        float duration = Mathf.Max(0.06f, from.DistanceTo(to) / 500f);
        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (GodotObject.IsInstanceValid(characterNode) && GodotObject.IsInstanceValid(ShellVisual))
        {
            var visual = ShellVisual.Instantiate<Node2D>();
            characterNode.AddChild(visual);
            visual.GlobalPosition = from;
            visual.Rotation = (to - from).Angle();
            visual.Scale = _shell.scale;
            var tween = visual.CreateTween();
            tween.TweenProperty(visual, "global_position", to, duration);
            // Resumes when the tween finishes; if no visual could be made, damage applies at once.
            await visual.ToSignal(tween, Tween.SignalName.Finished);
            if (GodotObject.IsInstanceValid(visual)) visual.QueueFree();
        }

        // The plant may have been freed, left the tree, or lost authority during the flight.
        if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || !TowerDefenseManager.HasGameplayAuthority) return;
        BurstSpikes(to);
        ExplodeAt(to);
    }

    private void ExplodeAt(Vector2 position)
    {
        PlayHitExplosion(position);
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager)) return;

        // The blast rect is one map cell centred on the impact. For a cell of 80×100, it spans ±40
        // in X and ±50 in Y.
        var size = manager.GetMapGridSize() * 0.5f;
        var range = new Rect2(position - size, size * 2);
        foreach (var value in manager.GetCampTarget(camp, true))
        {
            var target = value.AsGodotObject() as TowerDefenseCharacter;
            if (!IsTarget(target) || !range.Intersects(target.WorldHitRect)) continue;
            // Each valid target whose hit rect touches the blast takes the shell's 1000 base
            // damage.
            target.Hurt(_shell.baseDamage, true);
        }
    }

    private void BurstSpikes(Vector2 center)
    {
        // This local gridPos is the impact cell and shadows the plant's own gridPos.
        var gridPos = TowerDefenseManager.Instance.GetMapGridPos(center);
        // The spike height is the larger of the cell's ground height + 10 and the impact's height
        // above its row line.
        double height = Math.Max((TowerDefenseManager.GetMapCell(gridPos)?.GetGroundHeight() ?? 0) + 10,
            TowerDefenseManager.GetMapLineY(gridPos.Y) - center.Y);
        // 36 spikes 10° apart form a full ring at speed 200.
        for (int i = 0; i < 36; i++)
        {
            var direction = Vector2.FromAngle(Mathf.DegToRad(i * 10));
            FireComponent.CreateProjectilePosition(this, groundHeight: height, globalPosition: center,
                velocity: direction * 200, data: _spike, collisionFlags: _spike.collisionFlags, camp: camp,
                overrides: new BulletFieldSpawnOverrides
                {
                    gridYOverride = gridPos.Y,
                    checkAllOverride = true,
                    initialRotationOverride = new Vector2(direction.X * Facing, direction.Y).Angle()
                });
        }
    }

    private void DroneAnimeEvent(string command, Variant argument)
    {
        if (command != "headFire" || _droneShots <= 0 || _droneShotFired || !CanRunAbility()) return;
        _droneShotFired = true;
        _revision++;
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        var origin = GetLogicalGlobalPosition(_droneMarker);
        // The fixed velocity (400, 0) is used, with ground height given relative to the plant's
        // own.
        FireComponent.CreateProjectilePosition(this, groundHeight: GetGroundHeight(origin.Y) - groundHeight,
            globalPosition: origin, velocity: new Vector2(400, 0), data: _droneSpike,
            collisionFlags: _droneSpike.collisionFlags, camp: camp);
    }

    private void DroneAnimeCompleted(string clip)
    {
        // Counts down the burst: at 2 it replays HeadFire once, and at 1 it returns to looping
        // HeadIdle.
        if (clip != "HeadFire" || _droneShots <= 0 || die) return;
        _droneShots--;
        // Re-arms the event guard so the next clip can fire.
        _droneShotFired = false;
        _revision++;
        _drone.SetAnimation(_droneShots > 0 ? "HeadFire" : "HeadIdle", _droneShots == 0);
    }

    private void TargetAnimeCompleted(string clip)
    {
        // After its shooting clip, the crosshair returns to its looping Idle.
        if (clip == "Shooting") _targetSprite.SetAnimation("Idle", true);
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        if (die) return;
        // Each stage clip's completion advances the stage; only the move to stage 2 starts the
        // three timers.
        if (_entryStage == 0 && clip == "UnarmedIdle")
        {
            _entryStage = 1;
            _revision++;
            sprite.SetAnimation("Charge", false);
        }
        else if (_entryStage == 1 && clip == "Charge")
        {
            _entryStage = 2;
            _revision++;
            sprite.SetAnimation("Idle", true);
            if (TowerDefenseManager.HasGameplayAuthority)
            {
                _timer.Run("Check", 0.2);
                _timer.Run("Main", 3);
                _timer.Run("Drone", 1.5);
            }
        }
        else if (clip == "Fire" && _firing)
        {
            _firing = false;
            _revision++;
            sprite.SetAnimation("Idle", true);
        }
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        // Hypnosis drops the target and cancels any shot or drone burst; `_mainReady` is kept.
        SetTarget(null);
        _firing = false;
        _droneShots = 0;
        _revision++;
        if (GodotObject.IsInstanceValid(_drone)) _drone.SetAnimation("HeadIdle", true);
        if (_entryStage == 2) sprite.SetAnimation("Idle", true);
    }

    public override void AttackDealDps(TowerDefenseCharacter character, string type, double num, double delta)
    {
        if (type != "Eat")
        {
            base.AttackDealDps(character, type, num, delta);
            return;
        }

        // Eat damage becomes a flat 40 per second scaled by delta, and num serves only as a
        // validity check: delta 0.5 deals 20.
        if (num > 0 && double.IsFinite(num) &&
            delta > 0 && double.IsFinite(delta) &&
            GodotObject.IsInstanceValid(character) &&
            CanTarget(character))
        {
            character.Hurt(40 * delta);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        // Crosshair position, hit window and aim point are not saved; the target is saved by node
        // name.
        return new Godot.Collections.Dictionary
        {
            ["entryStage"] = _entryStage,
            ["mainReady"] = _mainReady,
            ["firing"] = _firing,
            ["mainFired"] = _mainFired,
            ["droneShots"] = _droneShots,
            ["droneShotFired"] = _droneShotFired,
            ["target"] = _targetName,
            ["revision"] = _revision,
            ["droneSprite"] = GodotObject.IsInstanceValid(_drone)
                ? _drone.ExportSpriteSave()
                : new Godot.Collections.Dictionary()
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Stage and shot count are clamped to their valid ranges.
        _entryStage = Mathf.Clamp(data.GetValueOrDefault("entryStage", 0).AsInt32(), 0, 2);
        _mainReady = data.GetValueOrDefault("mainReady", false).AsBool();
        _firing = data.GetValueOrDefault("firing", false).AsBool();
        _mainFired = data.GetValueOrDefault("mainFired", false).AsBool();
        _droneShots = Mathf.Clamp(data.GetValueOrDefault("droneShots", 0).AsInt32(), 0, 2);
        _droneShotFired = data.GetValueOrDefault("droneShotFired", false).AsBool();
        _targetName = data.GetValueOrDefault("target", "").AsString();
        _revision = data.GetValueOrDefault("revision", 0).AsInt32();
        // Resetting the crosshair makes it snap onto the target the next time it is shown.
        _crosshairPos = Vector2.Zero;
        _crosshairShown = false;
        _crosshairHiddenByHit = false;
        _shotHitWindow = 0;
        if (GodotObject.IsInstanceValid(_drone) &&
            data.TryGetValue("droneSprite", out var droneState) &&
            droneState.VariantType == Variant.Type.Dictionary)
            _drone.ImportSpriteSave(droneState.AsGodotDictionary());
        // The target node may not exist yet during a restore, so FinalizeProgressRestore resolves
        // it again.
        RestoreTarget();
    }

    /// <summary>
    /// Unlike SetTarget, this does not bump `_revision`. A name that is missing or not found yields
    /// a null target.
    /// </summary>
    private void RestoreTarget()
    {
        var characterNode = TowerDefenseManager.GetCharacterNode();
        var target = string.IsNullOrEmpty(_targetName)
            ? null
            : characterNode?.GetNodeOrNull<TowerDefenseCharacter>(_targetName);
        if (target == _target) return;
        DetachTargetEvents(_target);
        _target = target;
        AttachTargetEvents(target);
        if (GodotObject.IsInstanceValid(target)) _crosshairShown = true;
    }

    public override void FinalizeProgressRestore()
    {
        base.FinalizeProgressRestore();
        RestoreTarget();
    }

    /// <summary>
    /// Network sync reuses the save format; the revision lets the sync detect changes.
    /// </summary>
    public override Godot.Collections.Dictionary ExportNetworkSpecialState() => ExportVariantSave();

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data) => ImportVariantSave(data);

    public override int GetNetworkSpecialStateRevision() => _revision;
}
