using Godot;
using Godot.Collections;
using System.Collections.Generic;

[Tool]
public partial class TowerDefensePlantPeaGuardian : TowerDefensePlant, INetworkSpawnStateReceiver
{
	[Export]
	public PackedScene deathSpriteScene;
	[Export]
	public TowerDefenseProjectileCreateData shadowPea;
	[Export]
	public TowerDefenseProjectileCreateData miniShadowPea;      // Sky volley pea
	[Export]
	public TowerDefenseProjectileCreateData giantShadowPea;     // Ground pea of a giant shadow

	private string _action = ""; // The action being used (Skill1 = summon shadow, Skill2 = replace packet, Fire = volley)
	private CharacterTimerComponent _timer;
	private CharacterMoveComponent _move;
	private StateHandle _castState;
	private Node2D _muzzle; // Ground pea muzzle
	private Node2D _airMuzzle; // Sky pea muzzle
	private bool _actionPending; // The active cast still needs its animation hit marker.
	private bool _groundDue; // The ground volley timer is ready.
	private bool _airDue; // The sky volley timer is ready.
	private bool _shadowDue; // The shadow summon timer is ready; the main guardian casts it.
	private bool _bombDue; // The packet replacement timer is ready.
	private bool _timersStarted;
	private bool _preserveCast; // A cast restored from a save resumes without restarting its cooldowns.
	private bool _deathHandled;
	private bool _shadowSetupApplied;
	private double _targetRetry;
	// Every target this shadow has already charged. The set is instance
	// state, so one shadow cannot block another shadow's charge.
	private readonly HashSet<string> _chargedTargets = new();

	// Shadow-copy state. A shadow never counts toward packet cost growth.
	// shadowMode: 0 = original, 1 = ordinary shadow, 2 = giant shadow
	// (larger, charges 500).
	public int shadowMode;
	internal bool IsShadow => shadowMode != 0;

	private float Facing => IsShadow
		? (IsInstanceValid(instance) && instance.hypnoses ? -1f : 1f)
		: FireComponent.GetProjectileFacing(this);
	private double AttackInterval => IsShadow ? 0.3d : 1.5d;
	public override bool IsHardControlImmune => true;
	// Shadow copies walk along the lane, so they keep updating their grid position.
	public override bool ShouldUpdateGridPos() => IsShadow;
	/// <summary>
	/// Shadow copies are temporary projections and never count toward a packet
	/// cost by summoning.
	/// </summary>
	public override bool CountsTowardPacketCostGrowth => !IsShadow;

	public override void _Ready() {
		base._Ready();
		// The editor and preview return here, so _timer stays null and BatchUpdate skips its work.
		if (Engine.IsEditorHint() || editorPreviewMode) { return; }
		_timer = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
		_move = componentManager.GetRuntime<CharacterMoveComponent>("character.move");
		_muzzle = GetNode<Node2D>("SpriteGroup/TransformPoint/PeaGuardian/MuzzleSlot/Marker2D");
		_airMuzzle = GetNode<Node2D>("SpriteGroup/TransformPoint/PeaGuardian/AirMuzzleSlot/Marker2D");
		_castState = StateMachine.GetStateById("plant.pea_guardian.cast");
		BindBattlefieldAbilities();
		ApplyShadowSetup();
	}

	/// <summary>
	/// Marks a spawned shadow as a hologram once it is inside the tree.
	/// </summary>
	/// <remarks>
	/// Hologram characters get zero collision and mask flags, so they are not
	/// treated as occupied battlefield units.
	/// </remarks>
	private void ApplyShadowSetup() {
		if (!IsShadow || _shadowSetupApplied || !IsInsideTree() || !IsInstanceValid(instance)) { return; }
		_shadowSetupApplied = true;
		instance.hologram = true;
		instance.canBeCollection = false;
		instance.collisionFlags = 0;
		instance.maskFlags = 0;
		skipDestroySet = true;
		// Release the tile so the projection does not occupy it.
		if (IsInstanceValid(cell)) { cell.ReleaseHologramGridOccupancy(this); }
		SetSpriteGroupShaderParameter("hologram", true);
		if (IsInstanceValid(spriteGroup)) {
			spriteGroup.Modulate = new Color(0.25f, 0.25f, 0.25f, 0.75f);
		}
	}

	/// <summary>
	/// Tick movement and the ATTACK/SKILL2 cooldowns regardless of targets.
	/// </summary>
	public override void BatchUpdate(double delta) {
		base.BatchUpdate(delta);
		if (Engine.IsEditorHint() || editorPreviewMode || _timer == null) { return; }
		if (IsShadow) {
			ApplyShadowSetup(); // Covers immediately-created shadow copies.
			// Peers without gameplay authority hold the shadow still rather than moving it
			// locally.
			_move.velocity = CanRunAbility() && TowerDefenseManager.HasGameplayAuthority
				? new Vector2(Facing * 50 * (float)GetLogicTimeScale(), 0) : Vector2.Zero;
			if (TowerDefenseManager.HasGameplayAuthority && CanRunAbility()) {
				if (TowerDefenseCharacter.IsOutsideExitBounds(GetLogicalGlobalPosition())) {
					// Disappear cleanly when it walks off the lawn.
					suppressDeathrattles = true;
					Destroy(true);
					return;
				}
				ChargeEnemies();
			}
		}
		// Cooldowns start once, on the first tick where the ability can run; a shadow uses 0.3 s
		// instead of 1.5 s.
		if (!_timersStarted && TowerDefenseManager.HasGameplayAuthority && CanRunAbility()) {
			_timersStarted = true;
			_timer.Run("Ground", AttackInterval);
			_timer.Run("Air", AttackInterval);
			// Only the original summons shadows and replaces packets.
			if (!IsShadow) {
				_timer.Run("Shadow", 15.0d);
				_timer.Run("Bomb", -1.0d);
			}
		}
	}

	private void Timeout(string name) {
		if (!TowerDefenseManager.HasGameplayAuthority) { return; }
		switch (name) {
			case "Ground": _groundDue = true; break;
			case "Air": _airDue = true; break;
			case "Shadow": _shadowDue = !IsShadow; break;
			case "Bomb": _bombDue = !IsShadow; break;
		}
	}

	/// <summary>
	/// Route each ready cooldown to its own cast. One fire cast covers both the
	/// ground and the sky volley, refilling both cooldowns together.
	/// </summary>
	public override void IdleProcessing(double delta) {
		base.IdleProcessing(delta);
		if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || _castState?.IsValid != true || _castState.IsActive) { return; }
		// Target searches run at most every 0.1 s of logic time, and the interval shrinks or grows
		// with the logic time scale.
		_targetRetry -= delta * GetLogicTimeScale();
		if (_targetRetry > 0) { return; }
		_targetRetry = 0.1d;
		// Priority is summon, then packet swap, then volley. Shadow copies never reach the first
		// two, because Timeout stores !IsShadow for those flags.
		if (_shadowDue) { _action = "Skill1"; }
		else if (_bombDue) { _action = "Skill2"; }
		else if ((_groundDue && (IsShadow || FindTarget(false) != null))
			|| (_airDue && FindTarget(true) != null)) { _action = "Fire"; }
		else { return; }
		_actionPending = true;
		SendStateEvent("ToGuardianCast");
	}

	private void CastEntered() {
		// A cast restored from a save re-enters this state. Skipping once keeps its cooldowns and
		// current animation, then clears the flag so later casts behave normally.
		if (_preserveCast) { _preserveCast = false; return; }
		if (TowerDefenseManager.HasGameplayAuthority && _action == "Fire") {
			// Only a cooldown that was due is restarted; the other keeps counting, so one volley
			// never resets a timer still in progress.
			if (_groundDue) { _timer.Run("Ground", AttackInterval); }
			if (_airDue) { _timer.Run("Air", AttackInterval); }
		}
		else if (TowerDefenseManager.HasGameplayAuthority && _action == "Skill1") { _timer.Run("Shadow", 15.0d); }
		else if (TowerDefenseManager.HasGameplayAuthority && _action == "Skill2") { _timer.Run("Bomb", -1.0d); }
		sprite.SetAnimation(_action, false);
		CastProcessing(0);
	}

	private void CastProcessing(double delta) {
		// Fire clips play at 3x, or 15x for a shadow, to match the 0.3 s interval. Skills play at
		// 2x. Example: logic scale 0.5 gives a shadow volley at 7.5x.
		sprite.timeScale = GetLogicTimeScale() * (_action == "Fire" ? (IsShadow ? 15 : 3) : 2);
	}

	public override void AnimeEvent(string command, Variant argument) {
		base.AnimeEvent(command, argument);
		// Clearing _actionPending at the first matching marker makes a clip with repeated markers
		// act only once per cast.
		if (!_actionPending || _castState?.IsActive != true || !TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) { return; }
		if (_action == "Fire" && command == "fire") {
			_actionPending = false;
			if (_groundDue) {
				_groundDue = false;
				TowerDefenseCharacter target = FindTarget(false);
				if (IsShadow || target != null) { Shoot(target); }
			}
			if (_airDue) {
				_airDue = false;
				TowerDefenseCharacter target = FindTarget(true);
				if (target != null) { Shoot(target, true); }
			}
		}
		else if (_action == "Skill1" && command == "skill1") {
			_actionPending = false;
			_shadowDue = false;
			SummonShadow();
			AudioManager.Instance.AudioPlay("Skeleton", AudioManagerEnum.TYPE.SFX);
		}
		else if (_action == "Skill2" && command == "skill2") {
			_actionPending = false;
			_bombDue = false;
			ReplacePacket();
		}
	}

	public override void AnimeCompleted(string clip) {
		base.AnimeCompleted(clip);
		// Only the end of the clip for the current action returns to idle; other clips finishing
		// do not end the cast.
		if ((_castState?.IsActive ?? false) && clip == _action) {
			_actionPending = false;
			Idle();
		}
	}

	/// <summary>
	/// Find the nearest enemy ahead of the Guardian in its own lane.
	/// </summary>
	private TowerDefenseCharacter FindTarget(bool air) {
		TowerDefenseCharacter best = null;
		float bestDist = float.MaxValue;
		Vector2 myPos = GetLogicalGlobalPosition();
		// Bit 2 of the target's mask flags marks the air layer and bit 1 the ground layer,
		// matching ChargeEnemies.
		int targetMask = air ? 2 : 1;
		foreach (var data in TowerDefenseManager.Instance.GetCampTarget(camp, true)) {
			TowerDefenseCharacter t = data.As<TowerDefenseCharacter>();
			if (!CanTargetWithAbility(t)) { continue; }
			if ((t.instance.maskFlags & targetMask) == 0) { continue; } // Cannot hit this layer
			Vector2 pos = t.GetLogicalGlobalPosition();
			if (t.gridPos.Y != gridPos.Y) { continue; }
			// Hypnotized shadow copies face left.
			if ((pos.X - myPos.X) * Facing < (air ? 0 : -20)) { continue; } // Behind or directly on the muzzle
			if (!air && !CanTargetHeight(t)) { continue; }
			// Squared distance keeps the same ordering without a square root.
			float dist = myPos.DistanceSquaredTo(pos);
			if (dist < bestDist) { best = t; bestDist = dist; }
		}
		return best;
	}

	/// <summary>
	/// Fire a pea (4x for the sky volley) at a specific target.
	/// </summary>
	private void Shoot(TowerDefenseCharacter target, bool air = false) {
		var peaData = air ? miniShadowPea : (shadowMode == 2 ? giantShadowPea : shadowPea);
		Node2D muzzle = air ? _airMuzzle : _muzzle;
		// Keep the projectiles on the Guardian's own row.
		Vector2 muzzlePos = GetLogicalGlobalPosition(muzzle);
		// The height is relative to the Guardian's own ground height.
		double groundH = GetGroundHeight(muzzlePos.Y) - groundHeight;
		var fireOverrides = new BulletFieldSpawnOverrides { gridYOverride = gridPos.Y };
		// The sky volley sends 4 identical peas from the same point in one call.
		int count = air ? 4 : 1;
		for (int i = 0; i < count; i++) {
			FireComponent.CreateProjectilePosition(this, target, groundH, muzzlePos,
				new Vector2(300, 0), peaData, peaData.collisionFlags, camp, default,
				fireOverrides);
		}
		AudioManager.Instance.AudioPlay("ProjectileThrow", AudioManagerEnum.TYPE.SFX);
	}

	/// <summary>
	/// Spawn a shadow copy of this Guardian on the same tile (twice the size for
	/// a giant shadow). The copy is a hologram that never counts toward the
	/// packet cost growth and triggers no deathrattles.
	/// </summary>
	private void SummonShadow(bool giant = false) {
		if (!TowerDefenseManager.HasGameplayAuthority) { return; }
		if (IsShadow) { return; }
		TowerDefensePlantPeaGuardian shadow = TowerDefenseManager.GetPacketConfig(
			"PlantPeaGuardian").Create(
			GetLogicalGlobalPosition(), gridPos, groundHeight,
			EconomyOwnerAccountId) as TowerDefensePlantPeaGuardian;
		if (!IsInstanceValid(shadow)) { return; }
		// Set before AddChild so _Ready already sees a shadow and applies the hologram setup once
		// in the tree.
		shadow.shadowMode = giant ? 2 : 1;
		TowerDefenseManager.GetCharacterNode().AddChild(shadow);
		// Apply scale and hitpoints before the spawn is published, so a giant
		// shadow is never seen at normal size.
		shadow.SetHitpointAndScale(instance.hitpointScale,
			new Vector2(Mathf.Abs(transformPoint.Scale.X), Mathf.Abs(transformPoint.Scale.Y))
			* (giant ? 2f : 1f));
		// Needs to be inside the tree; the _shadowSetupApplied guard makes a repeat call do
		// nothing.
		shadow.ApplyShadowSetup();
		shadow.SyncHologramHypnoses(instance.hypnoses);
		shadow.camp = camp;
		shadow.invisible = invisible;
		// Exported after setup so receivers get the shadow mode and scale in the published state.
		TowerDefenseManager.PublishSpawnedCharacter("PlantPeaGuardian", shadow,
			true, 0d, false, "", shadow.ExportNetworkSpawnState());
	}

	/// <summary>
	/// Deal 200 damage (500 for a giant shadow) once to each nearby enemy in the lane.
	/// </summary>
	private void ChargeEnemies() {
		Vector2 myPos = GetLogicalGlobalPosition();
		// Reach is measured along X only: 45 units for a giant, 25 otherwise.
		float range = shadowMode == 2 ? 45f : 25f;
		foreach (var data in TowerDefenseManager.Instance.GetCampTarget(camp, true)) {
			TowerDefenseCharacter t = data.As<TowerDefenseCharacter>();
			if (!CanTargetWithAbility(t)) { continue; }
			if (t.gridPos.Y != gridPos.Y) { continue; }
			// Only ground-layer enemies are charged.
			if ((t.instance.maskFlags & 1) == 0) { continue; }
			Vector2 pos = t.GetLogicalGlobalPosition();
			if (Mathf.Abs(pos.X - myPos.X) > range) { continue; }
			// Keyed by node name so the set can be saved as plain strings.
			string targetName = t.Name.ToString();
			// Each enemy is charged only once by this shadow.
			if (!_chargedTargets.Add(targetName)) { continue; }
			TowerDefenseCharacterEventHurt.Run(myPos, t, shadowMode == 2 ? 500 : 200, 3, true);
		}
	}

	/// <summary>
	/// Put a Shadow Bomb packet into play: spawned on the conveyor or in the rain,
	/// or covering a random packet of the seed bank.
	/// </summary>
	private void ReplacePacket() {
		if (IsShadow) { return; }
		if (!TowerDefenseManager.HasGameplayAuthority) { return; }
		TowerDefenseManager manager = TowerDefenseManager.Instance;
		if (!IsInstanceValid(manager)) { return; }
		TowerDefensePacketConfig bombPacketConfig = TowerDefenseManager.GetPacketConfig("PlantShadowBomb");
		if (!IsInstanceValid(bombPacketConfig)) { return; }
		TowerDefensePacketConfig conveyorBombPacket = bombPacketConfig.CreateSpawnRuntimeCopy();
		if (!IsInstanceValid(conveyorBombPacket)) { return; }
		conveyorBombPacket._override = new TowerDefensePacketOverride() { hypnoses = instance.hypnoses };
		switch (manager.GetCurrentPacketBankMethod()) {
			case TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CONVEYOR: {
				TowerDefenseBattleFeatureConveyorBelt conveyor = manager.GetConveyorBeltFeature();
				if (!IsInstanceValid(conveyor)) { return; }
				if (!IsInstanceValid(conveyor.SpawnPacket(conveyorBombPacket))) { return; }
				// Only the host broadcasts the conveyor spawn, and only for a packet that is not
				// hypnotized.
				if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost && !instance.hypnoses) {
					MultiPlayerManager.Instance.SendConveyorSpawn(conveyorBombPacket.saveKey, conveyor.config?.type ?? "Default");
				}
				return;
			}
			case TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.RAIN: {
				TowerDefenseBattleFeatureRainMode rain = manager.GetRainModeFeature();
				if (!IsInstanceValid(rain)) { return; }
				rain.SpawnPacket(conveyorBombPacket);
				return;
			}
			case TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.CHOOSE:
			case TowerDefenseEnum.LEVEL_SEEDBANK_METHOD.PRESET: {
				TowerDefenseInGameSeedBank seedBank = manager.GetSeedBank();
				if (!IsInstanceValid(seedBank)) { return; }
				// An empty seed bank gets no bomb. RandRange includes both ends, hence Count - 1.
				if (seedBank.packetList.Count == 0) { return; }
				// Cover a random existing packet.
				seedBank.packetList[GD.RandRange(0, seedBank.packetList.Count - 1)]
					.Cover(conveyorBombPacket, conveyorBombPacket._override);
				return;
			}
		}
	}

	/// <summary>
	/// Spawn a giant shadow of itself and play the death animation (nothing for a shadow copy).
	/// </summary>
	private void HandleDestroyed(TowerDefenseCharacter character) {
		// _deathHandled makes repeated destroy events run once. Shovelled or suppressed deaths and
		// shadows leave nothing.
		if (_deathHandled || IsShadow || !CanTriggerDeathrattles || suppressDeathrattles || isShovel) { return; }
		_deathHandled = true;
		skipDestroySet = true;
		if (TowerDefenseManager.HasGameplayAuthority) { SummonShadow(true); }
		// An exploded or smashed Guardian still leaves its giant shadow but plays no death
		// animation.
		if (isExplode || isSmash || !IsInstanceValid(deathSpriteScene)) { return; }
		var visual = deathSpriteScene.Instantiate<AdobeAnimateSpriteBase>();
		// The visual is parented to the character node, so it outlives this Guardian and frees
		// itself when its clip ends.
		TowerDefenseManager.GetCharacterNode().AddChild(visual);
		visual.GlobalTransform = sprite.GlobalTransform;
		visual.offset = sprite.offset;
		visual.forceLocalRender = true; // independent of every pause container
		visual.OnAnimeCompleted += clip => {
			if (IsInstanceValid(visual)) { visual.QueueFree(); }
		};
		visual.SetAnimation("Death", false);
	}

	public override Dictionary ExportNetworkSpawnState() => new() {
		["guardianShadowMode"] = shadowMode,
		["guardianAction"] = _action,
		["guardianActionPending"] = _actionPending
	};

	public override Dictionary ExportNetworkSpecialState() => ExportNetworkSpawnState();

	/// <summary>
	/// Applies one complete authoritative spawn state.
	/// </summary>
	public void ImportNetworkSpawnState(Dictionary data) {
		ImportNetworkSpecialState(data);
	}

	public override void ImportNetworkSpecialState(Dictionary data) {
		shadowMode = data.GetValueOrDefault("guardianShadowMode", 0).AsInt32();
		_action = data.GetValueOrDefault("guardianAction", "").AsString();
		_actionPending = data.GetValueOrDefault("guardianActionPending", false).AsBool();
		// If not yet in the tree this does nothing, and BatchUpdate applies it later.
		ApplyShadowSetup();
	}
	/// <summary>
	/// Complete local save includes cooldown state on top of the shared
	/// special state.
	/// </summary>
	public override Dictionary ExportVariantSave() {
		Dictionary data = ExportNetworkSpawnState();
		data["guardianGroundDue"] = _groundDue;
		data["guardianAirDue"] = _airDue;
		data["guardianShadowDue"] = _shadowDue;
		data["guardianBombDue"] = _bombDue;
		data["guardianTimersStarted"] = _timersStarted;
		// Read back as _preserveCast so the cast resumes on load.
		data["guardianCasting"] = _castState?.IsActive ?? false;
		data["guardianChargedTargets"] = new Godot.Collections.Array<string>(_chargedTargets);
		return data;
	}

	public override void ImportVariantSave(Dictionary data) {
		// Shared state comes first; the cooldown flags then override the defaults.
		ImportNetworkSpecialState(data);
		_groundDue = data.GetValueOrDefault("guardianGroundDue", false).AsBool();
		_airDue = data.GetValueOrDefault("guardianAirDue", false).AsBool();
		_shadowDue = data.GetValueOrDefault("guardianShadowDue", false).AsBool();
		_bombDue = data.GetValueOrDefault("guardianBombDue", false).AsBool();
		_timersStarted = data.GetValueOrDefault("guardianTimersStarted", false).AsBool();
		_preserveCast = data.GetValueOrDefault("guardianCasting", false).AsBool();
		// Cleared first so an import replaces the set instead of merging into it.
		_chargedTargets.Clear();
		if (data.TryGetValue("guardianChargedTargets", out Variant targets)) {
			foreach (string targetName in targets.AsGodotArray<string>()) { _chargedTargets.Add(targetName); }
		}
	}

	/// <summary>
	/// Subscribe to the destroy, timer and cast-state events.
	/// </summary>
	protected override void BindBattlefieldAbilities() {
		OnDestroy += HandleDestroyed;
		// A released timer is neither subscribed nor unsubscribed, keeping _ExitTree symmetric
		// with this.
		if (_timer?.IsReleased == false) { _timer.OnTimeout += Timeout; }
		if (_castState != null) {
			_castState.Entered += CastEntered;
			_castState.PhysicsProcessing += CastProcessing;
		}
	}

	/// <summary>
	/// Release the event connections owned by this node instance.
	/// </summary>
	public override void _ExitTree() {
		OnDestroy -= HandleDestroyed;
		if (_timer?.IsReleased == false) { _timer.OnTimeout -= Timeout; }
		if (_castState != null) {
			_castState.Entered -= CastEntered;
			_castState.PhysicsProcessing -= CastProcessing;
		}
		base._ExitTree();
	}
}
