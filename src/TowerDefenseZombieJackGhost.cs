/*
 * Runs a zombie that turns half transparent and cannot be targeted while no lit cell is near it,
 * rides on a same-camp zombie as its carrier, and carries a box that explodes after a random
 * delay. Each tick, BatchUpdate follows the carrier, re-checks darkness, scans overlapping
 * characters for a target or a new carrier, and counts down to StartBomb. StartBomb sends the
 * "ToBomb" state event; the bomb state plays the "Bomb" clip, and AnimeCompleted then explodes.
 * Attaching writes hasGhost, ghostCharacter and a doubled timeScaleInit onto the carrier, and
 * detaching restores them. Carriers are restored from saves by node name and from the network by
 * sync id, and stay pending until found.
 */
using Godot;
using System;

using Variant = Godot.Variant;

[Tool]
public partial class TowerDefenseZombieJackGhost : TowerDefenseZombie, INetworkSpawnStateReceiver
{
	/// <summary>
	/// Handle of the "zombie.jackghost.bomb" state; valid only while _stateSignalsConnected is
	/// true.
	/// </summary>
	private StateHandle _bombStateHandle;
	private bool _stateSignalsConnected;
	/// <summary>
	/// One-shot guard for TryStartBattleEntry, so the box music and the entry bomb run at most
	/// once.
	/// </summary>
	private bool _battleEntryStarted;
	/// <summary>
	/// Set by PrepareForProgressRestore so that a restored instance keeps its saved bombTime and
	/// skips the entry bomb.
	/// </summary>
	private bool _restoredFromProgress;
    [Export] public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList = [];

	private static PackedScene _JACKBOX_EXPLOSION;
	private static PackedScene JACKBOX_EXPLOSION => _JACKBOX_EXPLOSION ??= GD.Load<PackedScene>("uid://cxnt2jbnk48fp");
	/// <summary>
	/// over stops AnimeCompleted from acting twice on the "Bomb" clip; hasJackBox drops to false
	/// when the "Jackbox" armor is emptied.
	/// </summary>
	public bool over, hasJackBox = true;
	/// <summary>
	/// bombTimer gathers scaled time until it reaches bombTime, and then the bomb starts.
	/// </summary>
	public double bombTimer, bombTime;
	/// <summary>
	/// True from StartBomb until the box is lost or the clip ends without a box; while it is set,
	/// Walk is blocked and no further bomb starts.
	/// </summary>
	public bool explode = false;

	public bool ghost { 
		get => _ghost; 
		set { 
			_ghost = value;
			ApplyGhostPresentation();
		}
	}
	public override bool IsPhantomUntargetable => ghost;

	public TowerDefenseZombie carryCharacter;
	/// <summary>
	/// The carrier's original timeScaleInit, kept so it can be restored on detach; the carrier runs
	/// at twice this value while attached.
	/// </summary>
	public double ghostTimeScaleSave = 1;
	/// <summary>
	/// Sync id received over the network but not yet found among the synced characters; -1 means
	/// none.
	/// </summary>
	private int _pendingCarrierSyncId = -1;
	/// <summary>
	/// NaN means no time scale came with the pending sync id, so ghostTimeScaleSave is used
	/// instead.
	/// </summary>
	private double _pendingCarrierBaseTimeScale = double.NaN;
	/// <summary>
	/// Carrier node name loaded from a save and not yet found under the character node; empty means
	/// none.
	/// </summary>
	private string _pendingCarrierNodeName = "";
	private bool _carrierRelationApplied;
	/// <summary>
	/// Set when a save held no carrier, so the overlap scan does not pick a new one; cleared by the
	/// next attach.
	/// </summary>
	private bool _suppressAutomaticCarrierSearch;
	private bool _ghost = true;
	/// <summary>
	/// False until the first presentation pass has captured the sprite's opaque alpha.
	/// </summary>
	private bool _ghostVisualApplied;
	private float _ghostOpaqueAlpha = 1f;
	/// <summary>
	/// timer counts scaled time while the ghost is hypnotised; once it reaches time (40 by default)
	/// with no carrier, the ghost dies.
	/// </summary>
	public double timer = 0, time = 40;

	public override void _Ready()
	{
		base._Ready();
		EnforceNotCarryable();
		if (Engine.IsEditorHint() || editorPreviewMode) return;

		targetRegistrationComponent.canCarry = false;

		// Assigning through the setter applies the transparent look right away.
		ghost = true;
		// A carrier may already be set before the node is ready; if the relation was applied, only
		// the position is refreshed, otherwise Carry builds it.
		if (GodotObject.IsInstanceValid(carryCharacter))
		{
			if (_carrierRelationApplied)
			{
				ApplyCarrierPresentation();
			}
			else
			{
				Carry(carryCharacter);
			}
		}
		else
		{
			ResolvePendingCarrier();
			ResolvePendingProgressCarrier();
		}
		ConnectStateSignals();

		// Only the authority rolls the bomb delay, and not for a restored ghost, which keeps its
		// saved bombTime; replicas get it through ImportBombState.
		if (TowerDefenseManager.HasGameplayAuthority && !_restoredFromProgress)
			bombTime = GD.RandRange(9, 20);

		TryStartBattleEntry();
	}

	private void ConnectStateSignals()
	{
		// Subscribes only once; if the state machine is not initialized or the bomb state is
		// missing, nothing is bound and the flag stays false.
		if (_stateSignalsConnected || StateMachine is not { IsInitialized: true })
			return;

		_bombStateHandle = StateMachine.GetStateById("zombie.jackghost.bomb");
		if (_bombStateHandle is not { IsValid: true })
			return;

		_bombStateHandle.Entered += BombEntered;
		_bombStateHandle.PhysicsProcessing += BombProcessing;
		_stateSignalsConnected = true;
	}

	private async void TryStartBattleEntry()
	{
		if (_battleEntryStarted || !inGame || editorPreviewMode || isDestroy ||
			IsProgressRestoreInFlight || !TowerDefenseManager._IsGameRunning())
			return;
		// The guard is set before the box and authority checks, so a ghost that enters without its
		// box never retries.
		_battleEntryStarted = true;

		if (!hasJackBox || nearDie || die)
			return;

		TowerDefenseZombieJackbox.SetBoxMusic(this, true);
		if (_restoredFromProgress || !TowerDefenseManager.HasGameplayAuthority)
			return;

		// The 0.1 s wait lets the node be freed or the game stop in between, which is why every
		// condition is checked again afterward.
		await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || isDestroy ||
			!TowerDefenseManager._IsGameRunning() || !TowerDefenseManager.HasGameplayAuthority)
			return;
		if (TowerDefenseManager.GetGameMethod() == TowerDefenseEnum.LEVEL_FINISH_METHOD.VASE)
			StartBomb();
	}

	public override void BatchUpdate(double delta)
	{
		// A carrier that has changed camp, for example through hypnosis, is dropped by the
		// authority before the base update runs.
		if (!Engine.IsEditorHint() && TowerDefenseManager.HasGameplayAuthority &&
			GodotObject.IsInstanceValid(carryCharacter) && carryCharacter.camp != camp)
		{
			DetachGhost();
		}
		base.BatchUpdate(delta);
		// Runs every tick so the alpha and hitbox flags catch up once sprite and instance become
		// valid.
		ApplyGhostPresentation();

		if (Engine.IsEditorHint() || !GodotObject.IsInstanceValid(TowerDefenseManager.Instance.currentControl) ||
			!TowerDefenseManager.Instance.currentControl.isGameRunning)return;

		if (!inGame) return;
		// Pending carriers are retried every tick, because the carrier named by a sync id or node
		// name may appear later than the ghost.
		ResolvePendingCarrier();
		ResolvePendingProgressCarrier();
		if (GodotObject.IsInstanceValid(carryCharacter))
			UpdateCarrierPresentation();

		// Replicas skip this block; their carrier, ghost flag and death arrive through the network
		// import.
		if (!IsRemoteNetworkReplica && !die && !nearDie) {
			if (GodotObject.IsInstanceValid(carryCharacter)) {
				if (carryCharacter.nearDie || carryCharacter.die)
				{
					Die();
					return;
				}
				if (carryCharacter.isDestroy)
				{
					CarrierUnavailable(carryCharacter, silentlyRemoved: true);
					return;
				}
			} else if (carryCharacter != null) {
				CarrierUnavailable(carryCharacter, silentlyRemoved: true);
				return;
			}

			if (IsInsideComponentBattlefield)
			{
				// The setter runs only on a change.
				bool shouldBeGhost = CheckGhost();
				if (ghost != shouldBeGhost) ghost = shouldBeGhost;

				ProcessHitBoxOverlaps();

				// While hypnotised, timer stops growing at time; death follows only on a tick when
				// no carrier is attached, so a carried ghost survives past the limit.
				if (instance.hypnoses && CanRunAbility())
					if (timer < time) timer += delta * timeScale;
					else if (!GodotObject.IsInstanceValid(carryCharacter)) Die();
			}
		}

		if (Engine.IsEditorHint() || editorPreviewMode || !inGame || !TowerDefenseManager._IsGameRunning())
			return;

		TryStartBattleEntry();
		if (!TowerDefenseManager.HasGameplayAuthority || !IsInsideComponentBattlefield || IsProgressRestoreInFlight || die || nearDie || isDestroy || explode || !hasJackBox || !CanRunAbility())
			return;

		// Example: with bombTime 12 and timeScale 1, the bomb starts on the first tick after 12
		// seconds of ability-enabled battle time.
		if (bombTimer < bombTime)
		{
			bombTimer += delta * timeScale;
			return;
		}
		StartBomb();
	}

	private void ApplyGhostPresentation()
	{
		if (!GodotObject.IsInstanceValid(sprite) || !GodotObject.IsInstanceValid(instance))
			return;

		// The alpha is captured only once; otherwise each ghost pass would halve the current alpha
		// again, 0.8 becoming 0.4, then 0.2.
		if (!_ghostVisualApplied)
			_ghostOpaqueAlpha = sprite.meshColor.A;

		Color meshColor = sprite.meshColor;
		meshColor.A = _ghost
			? _ghostOpaqueAlpha * 0.5f
			: _ghostOpaqueAlpha;
		sprite.meshColor = meshColor;
		// While ghosted, the zombie can't be collected or hit by projectile checks; on reveal its
		// mask flags are set to 9.
		instance.canBeCollection = !_ghost;
		if (targetRegistrationComponent?.IsReleased == false)
			targetRegistrationComponent.canProjectileCheck = !_ghost;
		if (!_ghost)
			instance.maskFlags = 9;
		_ghostVisualApplied = true;
	}

    public override void WalkProcessing(double delta)
    {
        base.WalkProcessing(delta);
		// While ghosted and with a target set by the overlap scan, the ghost deals damage over
		// time as it walks, using the attack value from its config.
		if (ghost && !nearDie && !sprite.pause && sprite.timeScale > 0 && useAttackDps && attackComponent.target != null)
			attackComponent.AttackDpsExecute(delta * timeScale, ((TowerDefenseZombieConfig)config).attack);
    }

    public override void DieEntered()
	{
		if (GodotObject.IsInstanceValid(carryCharacter))
			DetachCarrierRelation(false);
		base.DieEntered();
	}

	private void ResolvePendingCarrier()
	{
		if (_pendingCarrierSyncId < 0)
			return;
		TowerDefenseControlNew currentControl = TowerDefenseManager.CurrentControl;
		if (!GodotObject.IsInstanceValid(currentControl) ||
			!currentControl._syncCharacters.TryGetValue(_pendingCarrierSyncId, out TowerDefenseCharacter character) ||
			character is not TowerDefenseZombie zombie || !GodotObject.IsInstanceValid(zombie))
			return;
		// Example: a network state giving sync id 7 with ghostTimeScaleSave 1.5 attaches to
		// character 7 with base 1.5; without that value, the current ghostTimeScaleSave is used.
		double baseTimeScale = double.IsNaN(_pendingCarrierBaseTimeScale)
			? ghostTimeScaleSave
			: _pendingCarrierBaseTimeScale;
		// Pending values are cleared only after the character is found, so a miss leaves them for
		// the next tick.
		_pendingCarrierSyncId = -1;
		_pendingCarrierBaseTimeScale = double.NaN;
		AttachCarrierRelation(zombie, baseTimeScale);
	}

	private void ResolvePendingProgressCarrier()
	{
		if (string.IsNullOrEmpty(_pendingCarrierNodeName))
			return;
		Node2D characterNode = TowerDefenseManager.GetCharacterNode();
		if (!GodotObject.IsInstanceValid(characterNode))
			return;
		// The saved name is resolved as a path relative to the character node, so only a carrier
		// that is a direct child by that name is found.
		TowerDefenseZombie zombie = characterNode.GetNodeOrNull<TowerDefenseZombie>(new NodePath(_pendingCarrierNodeName));
		if (!GodotObject.IsInstanceValid(zombie))
			return;
		_pendingCarrierNodeName = "";
		AttachCarrierRelation(zombie, ghostTimeScaleSave);
	}

	private void ProcessHitBoxOverlaps()
	{
		if(!GodotObject.IsInstanceValid(TowerDefenseManager.Instance.currentControl) ||
			!TowerDefenseManager.Instance.currentControl.isGameRunning)return;

		if (!inGame) return;

		if (nearDie || die) return;

		TowerDefenseBattleCharacterRegistry registry =
			TowerDefenseManager.Instance.characterRegistry;
		// The registry pre-checks let the rectangle scan be skipped when no enemy of the same
		// kind, and no other same-camp zombie to carry, exists.
		bool needsTarget = ghost &&
			registry.HasCharacterOutsideCampWithConfigName(camp, config.name);
		bool needsCarrier = !_suppressAutomaticCarrierSearch &&
			!GodotObject.IsInstanceValid(carryCharacter) &&
			registry.HasCharacterInCampWithDifferentConfigName(camp, config.name);
		if (!needsTarget && !needsCarrier)
		{
			if (attackComponent?.IsReleased == false)
				attackComponent.target = null;
			return;
		}
		if (!TryGetActiveWorldHitRect(out Rect2 worldRect))
			return;

		TowerDefenseZombie currentTarget = attackComponent?.target as TowerDefenseZombie;
		// The current target is kept as a preference only while it is still a valid enemy of the
		// same kind.
		if (!GodotObject.IsInstanceValid(currentTarget) ||
			currentTarget.config.name != config.name ||
			currentTarget.camp == camp)
		{
			currentTarget = null;
		}
		JackGhostOverlapSelector selector = new(
			this, currentTarget, needsTarget, needsCarrier);
		// The selector is passed by ref, so the FirstTarget, Carrier and CurrentTargetFound it
		// records during the scan are read below.
		registry.TrySelectCharacterIntersectingRectClassified(
			worldRect, camp, config.name, needsTarget, needsCarrier, ref selector,
			out _);
		if (needsCarrier && GodotObject.IsInstanceValid(selector.Carrier))
			Carry(selector.Carrier);
		if (attackComponent?.IsReleased ?? true)
			return;
		// The current target is kept if the scan still found it overlapping; otherwise the first
		// overlapping enemy is used, and a revealed ghost clears its target.
		attackComponent.target = ghost
			? (selector.CurrentTargetFound ? currentTarget : selector.FirstTarget)
			: null;
	}

	/// <summary>
	/// Rejects carriers that are dying or rising, of the same kind, already carrying a ghost,
	/// carrying mask flags 2 or 16, bosses, in another camp, or marked non-carryable.
	/// </summary>
	private bool CanCarryZombie(TowerDefenseZombie zombie)
	{
		if (!GodotObject.IsInstanceValid(zombie))
			return false;

		if (!TowerDefenseZombieCarryRelation.CanStartCarry(zombie))
			return false;
		if (!zombie.IsInsideTree() || zombie.IsQueuedForDeletion())
			return false;

		if (zombie.die || zombie.nearDie || zombie.isDestroy)
			return false;

		if (zombie.isRise)
			return false;

		if (zombie.config.name == config.name)
			return false;

		if (zombie.hasGhost)
			return false;

		if ((zombie.instance.maskFlags & (2 | 16)) != 0)
			return false;

		if (zombie.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS)
			return false;

		if (zombie.camp != camp)
			return false;

		if (!zombie.targetRegistrationComponent.canCarry)
			return false;

		return true;
	}

	public void Carry(TowerDefenseZombie character)
	{
		if (die || nearDie || isDestroy || !GodotObject.IsInstanceValid(character))
			return;
		// Re-carrying the same carrier returns early, so its timeScaleInit is not doubled a second
		// time.
		if (_carrierRelationApplied && carryCharacter == character)
			return;
		if (!CanCarryZombie(character))
			return;

		// The carrier's current timeScaleInit becomes the base that is restored on detach, and the
		// carrier is then given the ghost's hitpoints through Health.
		double baseTimeScale = character.timeScaleInit;
		AttachCarrierRelation(character, baseTimeScale);
		character.Health(instance.hitpoints);
	}

	private void EnforceNotCarryable()
	{
		if (targetRegistrationComponent?.IsReleased == false)
			targetRegistrationComponent.canCarry = false;
	}

	public void DetachGhost()
	{
		DetachCarrierRelation();
	}

	private void AttachCarrierRelation(TowerDefenseZombie carrier, double baseTimeScale)
	{
		if (die || nearDie || isDestroy || !GodotObject.IsInstanceValid(carrier))
			return;
		// Switching carriers first detaches the old one, which restores its time scale and ghost
		// fields.
		if (GodotObject.IsInstanceValid(carryCharacter) && carryCharacter != carrier)
			DetachCarrierRelation(false);

		carryCharacter = carrier;
		// CarrierUnavailable is registered as the callback for when the carrier goes away.
		BindAttachmentHost(carrier, CarrierUnavailable);
		// Example: a base of 1 gives the carrier timeScaleInit 2; a base of 0 or less is stored as
		// 1, giving 2.
		ghostTimeScaleSave = baseTimeScale > 0 ? baseTimeScale : 1;
		carryCharacter.hasGhost = true;
		carryCharacter.ghostCharacter = this;
		carryCharacter.timeScaleInit = ghostTimeScaleSave * 2;
		_carrierRelationApplied = true;
		_suppressAutomaticCarrierSearch = false;
		UpdateCarrierPresentation();
	}

	private void ApplyCarrierPresentation()
	{
		if (!GodotObject.IsInstanceValid(carryCharacter))
			return;
		// Example: a carrier at z 10 with a Y scale of -1 gives the ghost z 50, with 40 units of
		// height scaled by the carrier's size.
		float scaleY = GodotObject.IsInstanceValid(carryCharacter.transformPoint)
			? Mathf.Abs(carryCharacter.transformPoint.Scale.Y)
			: 1;
		groundHeight = carryCharacter.groundHeight;
		z = carryCharacter.z + 40 * scaleY;
	}

	private void UpdateCarrierPresentation()
	{
		ApplyCarrierPresentation();
		if (!GodotObject.IsInstanceValid(carryCharacter))
			return;
		// ulong.MaxValue marks that the dispatcher has no current frame, so the engine's physics
		// frame count is used instead.
		ulong frame = TowerDefenseProcessModeDispatch.CurrentPhysicsFrame;
		if (frame == ulong.MaxValue)
			frame = Engine.GetPhysicsFrames();
		Vector2 carrierPosition = carryCharacter.GetGlobalPositionForPhysicsFrame(frame);
		float scaleX = GodotObject.IsInstanceValid(carryCharacter.transformPoint)
			? Mathf.Abs(carryCharacter.transformPoint.Scale.X)
			: 1;
		// Example: an unhypnotised carrier with X scale 1.5 puts the ghost 7.5 units to its left,
		// and a hypnotised one puts it 7.5 units to its right.
		float offsetX = (carryCharacter.instance.hypnoses ? 5 : -5) * scaleX;
		Vector2 globalPosition = carrierPosition + new Vector2(offsetX, 0);
		SetGlobalPositionForPhysicsFrame(globalPosition, frame);
		gridPos = TowerDefenseManager.Instance.GetMapGridPos(globalPosition);
	}

	private void DetachCarrierRelation(bool reconnectHitBox = true)
	{
		UnbindAttachmentHost();
		// The carrier's fields are reset only if they still point at this ghost or at nothing
		// valid, so another ghost's relation is left alone.
		if (GodotObject.IsInstanceValid(carryCharacter) &&
			(carryCharacter.ghostCharacter == this ||
				!GodotObject.IsInstanceValid(carryCharacter.ghostCharacter)))
		{
			carryCharacter.timeScaleInit = ghostTimeScaleSave;
			carryCharacter.hasGhost = false;
			carryCharacter.ghostCharacter = null;
		}
		// All pending carrier data is cleared too, so a queued sync id or node name cannot
		// reattach after an explicit detach.
		carryCharacter = null;
		_carrierRelationApplied = false;
		_pendingCarrierSyncId = -1;
		_pendingCarrierBaseTimeScale = double.NaN;
		_pendingCarrierNodeName = "";
		groundHeight = 0;
		z = 0;
		if (reconnectHitBox)
			_ReconnectHitBox();
	}

	private void CarrierUnavailable(
		TowerDefenseCharacter carrier,
		bool silentlyRemoved)
	{
		// The hitbox is not reconnected because the ghost dies right after, unless it is already
		// dead, destroyed or queued for deletion.
		DetachCarrierRelation(false);
		if (!die && !isDestroy && !IsQueuedForDeletion())
			Die();
	}

	public void _ReconnectHitBox()
	{
		if (HasHitBox)
		{
			SetHitBoxEnabled(true);
			// Only non-replica instances scan at once for a target or a new carrier.
			if (!IsRemoteNetworkReplica)
				ProcessHitBoxOverlaps();
		}
	}

	public bool CheckGhost()
	{
		// Example: at gridPos (4,2), cells x 3 to 5 and y 1 to 3 are checked, and the scan stops
		// at the first lit valid cell.
		bool inDarkness = true;
		// Any lit cell in the 3x3 block around gridPos reveals the ghost.
		for (int x = -1; x <= 1; x++)
		{
			for (int dy = -1; dy <= 1; dy++)
			{
				TowerDefenseCellInstance mapCell = TowerDefenseManager.GetMapCell(gridPos + new Vector2I(x, dy));
				if (GodotObject.IsInstanceValid(mapCell) && mapCell.HasLight())
				{
					inDarkness = false;
					break;
				}
			}
			if (!inDarkness)
				break;
		}

		return inDarkness;
	}

	private void StartBomb()
	{
		if (explode || !hasJackBox || nearDie || die || isDestroy || !TowerDefenseManager.HasGameplayAuthority) return;

		// explode is set before the state event, so later ticks and the entry path do not send
		// "ToBomb" again.
		explode = true;
		SendStateEvent("ToBomb");
	}

	private void BombEntered()
	{
		AudioManager.Instance.AudioPlay("JackSurprise", AudioManagerEnum.TYPE.SFX, 0, true);
		sprite.SetAnimation("Bomb", false);
	}

	private void BombProcessing(double delta)
	{
		// Plays the bomb animation at twice the zombie's time scale for as long as the bomb state
		// runs.
		sprite.timeScale = timeScale * 2;
	}

	public override void AnimeCompleted(string clip)
	{
		base.AnimeCompleted(clip);
		if (clip != "Bomb" || over || die || nearDie || isDestroy || !TowerDefenseManager.HasGameplayAuthority) return;

		over = true;
		// With the box, the clip ends in an explosion and self-destruction; without it, explode is
		// cleared and walking resumes through the base Walk.
		if (hasJackBox)
		{
			CreateEffect();
			Destroy();
		}
		else
		{
			explode = false;
			base.Walk();
		}
	}

	public override void ArmorHitpointsEmpty(string armorName)
	{
		base.ArmorHitpointsEmpty(armorName);
		if (armorName != "Jackbox")
			return;

		// Losing the box cancels a bomb in progress for the authority and restarts walking, but
		// the music stops on every instance.
		hasJackBox = false;
		TowerDefenseZombieJackbox.SetBoxMusic(this, false);
		if (!TowerDefenseManager.HasGameplayAuthority || die || nearDie || isDestroy)
			return;

		explode = false;
		base.Walk();
	}

	public override void Walk(){
		// Walking is blocked while a bomb is pending, which keeps the state machine in the bomb
		// state.
		if(!explode)base.Walk();
	}

	protected internal override void OnHypnosisStateChanged()
	{
		base.OnHypnosisStateChanged();
		if (!GodotObject.IsInstanceValid(instance)) return;
		// Any hypnosis change drops the carrier and reconnects the hitbox, since the pair would
		// otherwise be in different camps.
		DetachCarrierRelation();
	}

	private void CreateEffect()
	{
		ViewManager.Instance.CameraShake(new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1)), 5, 0.05);
		Vector2 effectPosition = GetLogicalGlobalPosition();
		TowerDefenseEffectParticlesOnce explosion =
			TowerDefenseManager.CreateEffectParticlesOnce(JACKBOX_EXPLOSION, gridPos);
		explosion.GlobalPosition = effectPosition;
		TowerDefenseManager.GetCharacterNode().AddChild(explosion);
		// The explosion is built at the logical position with this zombie's camp and the events
		// from eventList.
		TowerDefenseExplode.CreateExplode(effectPosition, new Vector2(1.5f, 1.5f),
			eventList, [], camp, -1, true, true);
		AudioManager.Instance.AudioPlay("ExplodeCherrybomb", AudioManagerEnum.TYPE.SFX, 0, true);
	}

	public override void PrepareForProgressRestore()
	{
		base.PrepareForProgressRestore();
		_restoredFromProgress = true;
	}

	private void ExportBombState(Godot.Collections.Dictionary data)
	{
		data["hasJackBox"] = hasJackBox;
		data["over"] = over;
		data["bombTimer"] = bombTimer;
		data["bombTime"] = bombTime;
		data["explode"] = explode;
	}

	private void ImportBombState(Godot.Collections.Dictionary data)
	{
		hasJackBox = data.GetValueOrDefault("hasJackBox", hasJackBox).AsBool();
		// Music is only updated once battle entry has run, so an import before entry doesn't start
		// it early.
		if (_battleEntryStarted)
			TowerDefenseZombieJackbox.SetBoxMusic(this, hasJackBox && !die && !nearDie);
		over = data.GetValueOrDefault("over", over).AsBool();
		// Negative imported timer values are clamped to 0; for example, a bombTimer of -3 becomes
		// 0.
		bombTimer = Math.Max(0, data.GetValueOrDefault("bombTimer", bombTimer).AsDouble());
		bombTime = Math.Max(0, data.GetValueOrDefault("bombTime", bombTime).AsDouble());
		explode = data.GetValueOrDefault("explode", explode).AsBool();
	}

	public override Godot.Collections.Dictionary ExportVariantSave()
	{
		var data = new Godot.Collections.Dictionary()
		{
			{"ghost", ghost},
			{"ghostTimeScaleSave", ghostTimeScaleSave},
			{"timer", timer},
			{"time", time},
			{"carrierRelationVersion", 1}
		};
		if (GodotObject.IsInstanceValid(carryCharacter))
			data["carryCharacterNodeName"] = carryCharacter.Name;
		ExportBombState(data);
		return data;
	}

	public override bool ImportVariantSaveWhenEmpty() => true;

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		// A missing key defaults to ghosted and to a carrier base of 1, which matches a fresh
		// ghost.
		ghost = data.GetValueOrDefault("ghost", true).AsBool();
		ghostTimeScaleSave = data.GetValueOrDefault("ghostTimeScaleSave", 1).AsDouble();
		timer = data.GetValueOrDefault("timer", timer).AsDouble();
		time = data.GetValueOrDefault("time", time).AsDouble();
		_pendingCarrierNodeName = data.GetValueOrDefault(
			"carryCharacterNodeName", "").AsString();
		// Missing carrier is an intentional waiting/returning state. Do not let a
		// subsequent AI pass select a new carrier and erase that state.
		_suppressAutomaticCarrierSearch = string.IsNullOrEmpty(_pendingCarrierNodeName);
		// Tried at once, and again in FinalizeProgressRestore and in BatchUpdate if the carrier
		// node does not exist yet.
		ResolvePendingProgressCarrier();

		ImportBombState(data);
	}

	public override Godot.Collections.Dictionary ExportNetworkSpecialState()
	{
		// A carrier that is still pending is exported by its sync id, so a relay does not lose it
		// before it resolves.
		int carrierSyncId = GodotObject.IsInstanceValid(carryCharacter)
			? carryCharacter.syncId
			: _pendingCarrierSyncId;
		var data = new Godot.Collections.Dictionary
		{
			["rev"] = GetNetworkSpecialStateRevision(),
			["ghost"] = ghost,
			["carrierSyncId"] = carrierSyncId,
			["ghostTimeScaleSave"] = ghostTimeScaleSave
		};
		ExportBombState(data);
		return data;
	}

	public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
	{
		ghost = data.GetValueOrDefault("ghost", ghost).AsBool();
		QueueNetworkCarrier(data);
		ImportBombState(data);
	}

	public override Godot.Collections.Dictionary ExportNetworkSpawnState()
		=> ExportNetworkSpecialState();

	public void ImportNetworkSpawnState(Godot.Collections.Dictionary data)
	{
		// Spawn data sets only the carrier; ghost and bomb fields come later through the
		// special-state import.
		if (data != null)
			QueueNetworkCarrier(data);
	}

	private void QueueNetworkCarrier(Godot.Collections.Dictionary data)
	{
		int syncId = data.GetValueOrDefault("carrierSyncId", -1).AsInt32();
		// A negative or missing id means the sender has no carrier, so any local relation is
		// dropped.
		if (syncId < 0)
		{
			_pendingCarrierSyncId = -1;
			_pendingCarrierBaseTimeScale = double.NaN;
			DetachCarrierRelation();
			return;
		}
		_pendingCarrierSyncId = syncId;
		_pendingCarrierBaseTimeScale = data.GetValueOrDefault(
			"ghostTimeScaleSave", ghostTimeScaleSave).AsDouble();
		ResolvePendingCarrier();
	}

	public override int GetNetworkSpecialStateRevision()
	{
		int carrierSyncId = GodotObject.IsInstanceValid(carryCharacter)
			? carryCharacter.syncId
			: _pendingCarrierSyncId;
		// The first group is multiplied by 397 before the XOR chain; for example, bombTimer 2.3
		// gives floor(9.2) = 9, contributing 279, and bombTime 12 contributes 204000.
		return ((ghost ? 1 : 0) ^
			(carrierSyncId * 397) ^
			(Mathf.RoundToInt(ghostTimeScaleSave * 1000) * 31)) * 397 ^
			(hasJackBox ? 1 : 0) ^
			(over ? 2 : 0) ^
			(explode ? 4 : 0) ^
			(Mathf.FloorToInt(bombTimer * 4) * 31) ^
			(Mathf.RoundToInt(bombTime * 1000) * 17);
	}

	public override void FinalizeProgressRestore()
	{
		base.FinalizeProgressRestore();
		EnforceNotCarryable();
		ResolvePendingProgressCarrier();
	}

	public override void _ExitTree()
	{
		// Detaching on exit restores the carrier's time scale, so it doesn't keep the doubled
		// speed after the ghost leaves.
		DetachCarrierRelation(false);
		if (_stateSignalsConnected)
		{
			_bombStateHandle.Entered -= BombEntered;
			_bombStateHandle.PhysicsProcessing -= BombProcessing;
			_bombStateHandle = null;
			_stateSignalsConnected = false;
		}
		TowerDefenseZombieJackbox.SetBoxMusic(this, false);
		base._ExitTree();
	}

	/// <summary>
	/// Used during a registry rectangle scan to record the first overlapping enemy ghost of the
	/// same kind, whether the preferred target still overlaps, and the first zombie it can carry.
	/// </summary>
	private struct JackGhostOverlapSelector
		: ITowerDefenseCharacterRectSelector
	{
		private readonly TowerDefenseZombieJackGhost _owner;
		private readonly TowerDefenseZombie _currentTarget;
		private readonly bool _needsTarget;
		private readonly bool _needsCarrier;
		private bool _candidateIsTarget;
		private bool _candidateIsCarrier;

		public JackGhostOverlapSelector(
			TowerDefenseZombieJackGhost owner,
			TowerDefenseZombie currentTarget,
			bool needsTarget,
			bool needsCarrier)
		{
			_owner = owner;
			_currentTarget = currentTarget;
			_needsTarget = needsTarget;
			_needsCarrier = needsCarrier;
		}

		public TowerDefenseZombie FirstTarget { get; private set; }
		public bool CurrentTargetFound { get; private set; }
		public TowerDefenseZombie Carrier { get; private set; }

		/// <summary>
		/// Sets the per-candidate flags that the following Visit call reads, so it must run for the
		/// same character just before Visit.
		/// </summary>
		public bool CanConsider(
			TowerDefenseCharacter character)
		{
			_candidateIsTarget = false;
			_candidateIsCarrier = false;
			if (character is not TowerDefenseZombie candidate ||
				ReferenceEquals(candidate, _owner))
				return false;
			_candidateIsTarget = _needsTarget &&
				candidate.config.name == _owner.config.name &&
				candidate.camp != _owner.camp;
			_candidateIsCarrier = _needsCarrier &&
				_owner.CanCarryZombie(candidate);
			return _candidateIsTarget || _candidateIsCarrier;
		}

		public bool Visit(
			TowerDefenseCharacter character,
			ref TowerDefenseCharacter match)
		{
			// The cast relies on CanConsider, which returns true only for a TowerDefenseZombie.
			TowerDefenseZombie candidate =
				(TowerDefenseZombie)character;
			if (_candidateIsTarget)
			{
				FirstTarget ??= candidate;
				if (ReferenceEquals(candidate, _currentTarget))
					CurrentTargetFound = true;
			}
			if (_candidateIsCarrier)
				Carrier ??= candidate;
			// Returns true only once both needs are met: the current target is found, or, without
			// one, any target is found; and a carrier is found if one is needed.
			bool targetComplete = !_needsTarget ||
				(GodotObject.IsInstanceValid(_currentTarget)
					? CurrentTargetFound
					: GodotObject.IsInstanceValid(FirstTarget));
			bool carrierComplete = !_needsCarrier ||
				GodotObject.IsInstanceValid(Carrier);
			if (!targetComplete || !carrierComplete)
				return false;
			// The carrier is reported as the match first, then the current target, then the first
			// target.
			match = GodotObject.IsInstanceValid(Carrier)
				? Carrier
				: GodotObject.IsInstanceValid(_currentTarget)
					? _currentTarget : FirstTarget;
			return true;
		}
	}
}
