/*
 * Fires spike projectiles forward along its row whenever a targetable ground or air character is
 * ahead of it, and switches to a ground-only two-arm volley once its health drops to two thirds.
 * When 20 seconds of accumulated time have passed and no action is running, it plays a Rise, Skill
 * and Lower sequence that queues 20 delayed spikes spread over its body, and these spikes may
 * cross lanes. It also deals 20 damage per second to characters that eat it and to air characters
 * over its cell. On the side with gameplay authority, BatchUpdate drives the timers and the
 * pending-spike queue, while animation events and completions move _action from clip to clip. The
 * revision counter and the network special state let other peers mirror the current clip.
 */
using Godot;
using System;
using System.Collections.Generic;

[Tool]
public partial class TowerDefensePlantCactusTallnut : TowerDefensePlant
{
    const double ThornDamagePerSecond = 20;
    const int AirMask = 2;
    const int GroundMask = 1;

    /// <summary>
    /// Filled once in _Ready. An entry stays null when the sprite lacks that marker node, and the
    /// body-rect and body-center helpers skip such entries.
    /// </summary>
    readonly Marker2D[] _skillOrigins = new Marker2D[5];
    Marker2D _fireMarker1;
    Marker2D _fireMarker2;
    Marker2D _fireMarkerRight;
    Marker2D _fireMarkerLeft;
    /// <summary>
    /// Reused on every BatchUpdate, so it is cleared before filling, and damage is dealt only after
    /// target selection has finished.
    /// </summary>
    readonly List<TowerDefenseCharacter> _passingTargets = new();

    /// <summary>
    /// A spike waiting for Delay to reach zero. A still-valid Marker gives its firing position;
    /// otherwise FixedOffset is used, and BodyRect bounds how far Jitter may move it.
    /// </summary>
    struct PendingSpike
    {
        public Marker2D Marker;
        public Vector2 Fallback;
        public int Mask;
        public bool CrossLanes;
        public double Delay;
        public Vector2 Jitter;
        public float SpeedScale;
        public Rect2 BodyRect;
        public Vector2 FixedOffset;
    }

    const double SecondSpikeDelay = 0.15;
    const double SkillSpikeInterval = 0.05;
    const int SkillSpikeCount = 20;
    const int SkillOriginCount = 5;
    const float SkillSpikeJitterX = 10f;
    const float SkillSpikeJitterY = 14f;
    const float SkillSpikeSpeedJitter = 0.1f;
    const float SkillSpikeJitterMarginX = 4f;
    const float SkillSpikeJitterMarginY = 6f;
    /// <summary>
    /// Passed as the salt to NetworkDeterministicSeed.ForCharacterEvent when seeding the skill
    /// volley's generator.
    /// </summary>
    const ulong SkillSpikeRandomSalt = 1511506142UL;
    readonly List<PendingSpike> _pendingSpikes = new();

    double _fireTime;
    double _skillTime;
    string _action = "";
    bool _actionFired;
    /// <summary>
    /// Bumped whenever an action starts or is cleared, and reported by
    /// GetNetworkSpecialStateRevision so peers re-read the exported action.
    /// </summary>
    int _revision;
    /// <summary>
    /// Incremented once per skill volley. Together with syncId it seeds that volley's generator, so
    /// peers with the same values draw the same jitter and speed.
    /// </summary>
    long _volleySequence;

    int FireDirection => camp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE ? -1 : 1;
    Vector2 ForwardShot => Vector2.Right * (FireDirection * FireComponent.GetProjectileFacing(this));
    /// <summary>
    /// With 300 saved hitpoints the threshold is 300 * 0.666 = 199.8.
    /// </summary>
    bool IsDamaged => instance.hitpoints <= instance.hitpointsSave * 0.666d;

    public override void _Ready()
    {
		base._Ready();
		// In the editor or preview the markers stay null, so the hard-coded fallback offsets
		// apply.
		if (Engine.IsEditorHint() || editorPreviewMode) return;

		for (var index = 0; index < _skillOrigins.Length; index++)
			_skillOrigins[index] = sprite.GetNodeOrNull<Marker2D>($"SkillSlot/SkillMarker{index + 1}");
		_fireMarker1 = sprite.GetNodeOrNull<Marker2D>("MouthSlot/FireMarker1");
		_fireMarker2 = sprite.GetNodeOrNull<Marker2D>("MouthSlot/FireMarker2");
		_fireMarkerRight = sprite.GetNodeOrNull<Marker2D>("ArmRightSlot/Fire2Marker");
		_fireMarkerLeft = sprite.GetNodeOrNull<Marker2D>("ArmLeftSlot/Fire2Marker");
	}

	/// <summary>
	/// Returns the marker's logical position relative to the plant. Without a valid marker it
	/// returns the fallback with X multiplied by the projectile facing, so (23, -32) becomes (-23,
	/// -32) when the facing is -1.
	/// </summary>
	Vector2 GetMuzzleOffset(Marker2D marker, Vector2 fallback)
	{
		if (!GodotObject.IsInstanceValid(marker))
			return new Vector2(fallback.X * FireComponent.GetProjectileFacing(this), fallback.Y);
		return GetLogicalGlobalPosition(marker) - GetLogicalGlobalPosition();
	}

	public override void IdleProcessing(double delta)
	{
		base.IdleProcessing(delta);
		// Multiplies the sprite time scale by 2.5 while a Fire or Fire2 action is current.
		if (_action is "Fire" or "Fire2") sprite.timeScale *= 2.5d;
	}

	public override void IdleEntered()
	{
		base.IdleEntered();
		// Replays the current action's clip when idle restarts mid-action, for example after an
		// import, but only if the sprite has that clip.
		if (_action != "" && sprite.HasClip(_action) && sprite.clip != _action)
			PlayIdleActionAnimation(_action, 0, "Idle");
	}

	/// <summary>
	/// Resetting _actionFired lets the new clip's fire event shoot exactly once.
	/// </summary>
	void StartAction(string clip)
	{
		_action = clip;
		_actionFired = false;
		_revision++;
		if (clip == "Rise")
			AudioManager.Instance?.AudioPlay("Grow", AudioManagerEnum.TYPE.SFX, sync: true);
		PlayIdleActionAnimation(clip, 0, "Idle");
	}

	public override void AnimeEvent(string command, Variant argument)
	{
		base.AnimeEvent(command, argument);
		// _actionFired limits each clip to one volley even if its event fires again.
		if (!TowerDefenseManager.HasGameplayAuthority || _actionFired || !CanRunAbility())
			return;
		if (command == "fire" && _action == "Fire")
		{
			_actionFired = true;
			// Refreshes child transforms so the marker positions read below are current.
			sprite.UpdateChild();
			// The mouth fires one spike at once and queues the second for SecondSpikeDelay later.
			ShootSpike(GetMuzzleOffset(_fireMarker1, new Vector2(23, -32)), ForwardShot, GroundMask | AirMask);
			QueueSpike(_fireMarker2, new Vector2(20, -28), GroundMask | AirMask);
		}
		else if (command == "fire2" && _action == "Fire2")
		{
			_actionFired = true;
			sprite.UpdateChild();
			// The damaged form fires from the right arm at once and from the left arm after the
			// delay, hitting ground targets only.
			ShootSpike(GetMuzzleOffset(_fireMarkerRight, new Vector2(43, -34)), ForwardShot, GroundMask);
			QueueSpike(_fireMarkerLeft, new Vector2(-44, -45), GroundMask);
		}
	}

	public override void AnimeCompleted(string clip)
	{
		base.AnimeCompleted(clip);
		// Completions of clips other than the current action are ignored, so a replaced clip
		// cannot advance the chain.
		if (_action != clip || !TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
		switch (clip)
		{
			case "Fire" when IsDamaged:
				StartAction("Fire2");
				break;
			case "Rise":
				StartAction("Skill");
				// Seeded from syncId and the new sequence number, so every peer draws the same
				// jitter.
				var volleySequence = ++_volleySequence;
				var random = new RandomNumberGenerator { Seed = NetworkDeterministicSeed.ForCharacterEvent(syncId, volleySequence, SkillSpikeRandomSalt) };
				var bodyRect = GetSkillBodyRect();
				var bodyCenter = GetSkillBodyCenter();
				for (int index = 0; index < SkillSpikeCount; index++)
				{
					var jitter = new Vector2(
						random.RandfRange(-SkillSpikeJitterX, SkillSpikeJitterX),
						random.RandfRange(-SkillSpikeJitterY, SkillSpikeJitterY));
					var speedScale = 1f + random.RandfRange(-SkillSpikeSpeedJitter, SkillSpikeSpeedJitter);
					// Spike i fires i * 0.05 s later, so the 20 spikes span 0.95 s. Its null
					// marker means it starts from the body center, with jitter clamped into the
					// body rect.
					QueueSpike(null, Vector2.Zero, GroundMask | AirMask, true, index * SkillSpikeInterval, jitter, speedScale, bodyRect, bodyCenter);
				}
				break;
			case "Skill":
				StartAction("Lower");
				break;
			default:
				// Fire2, Lower and an undamaged Fire end here, which lets UpdateShooting choose
				// the next action.
				_action = "";
				_revision++;
				break;
		}
	}

	void QueueSpike(
		Marker2D marker,
		Vector2 fallback,
		int mask,
		bool crossLanes = false,
		double delay = SecondSpikeDelay,
		Vector2 jitter = default,
		float speedScale = 1f,
		Rect2 bodyRect = default,
		Vector2 fixedOffset = default)
	{
		_pendingSpikes.Add(new PendingSpike
		{
			Marker = marker,
			Fallback = fallback,
			Mask = mask,
			CrossLanes = crossLanes,
			Delay = delay,
			Jitter = jitter,
			SpeedScale = speedScale <= 0f ? 1f : speedScale,
			BodyRect = bodyRect,
			FixedOffset = fixedOffset,
		});
	}

	Vector2 GetSkillBodyCenter()
	{
		var center = Vector2.Zero;
		var count = 0;
		for (int index = 0; index < _skillOrigins.Length; index++)
		{
			var origin = _skillOrigins[index];
			if (!GodotObject.IsInstanceValid(origin)) continue;
			center += GetMuzzleOffset(origin, Vector2.Zero);
			count++;
		}
		// Averages the offsets of the valid skill markers and returns zero when none is valid.
		return count <= 0 ? Vector2.Zero : center / count;
	}

	Rect2 GetSkillBodyRect()
	{
		var hasPoint = false;
		var min = Vector2.Zero;
		var max = Vector2.Zero;
		for (int index = 0; index < _skillOrigins.Length; index++)
		{
			var origin = _skillOrigins[index];
			if (!GodotObject.IsInstanceValid(origin)) continue;
			var point = GetMuzzleOffset(origin, Vector2.Zero);
			if (!hasPoint)
			{
				min = max = point;
				hasPoint = true;
				continue;
			}
			min = new Vector2(Mathf.Min(min.X, point.X), Mathf.Min(min.Y, point.Y));
			max = new Vector2(Mathf.Max(max.X, point.X), Mathf.Max(max.Y, point.Y));
		}
		if (!hasPoint)
			return default;
		var margin = new Vector2(SkillSpikeJitterMarginX, SkillSpikeJitterMarginY);
		// Bounding box of the valid markers, widened by 4 on each side in X and 6 in Y. Marker X
		// values from -10 to 10 give a rect X of -14 with width 28.
		return new Rect2(min - margin, max - min + margin * 2f);
	}

	void UpdatePendingSpikes(double delta)
	{
		// Walks backward so RemoveAt leaves unvisited entries in place. The struct copy must be
		// written back to keep the reduced Delay.
		for (var index = _pendingSpikes.Count - 1; index >= 0; index--)
		{
			var spike = _pendingSpikes[index];
			spike.Delay -= delta;
			if (spike.Delay > 0d)
			{
				_pendingSpikes[index] = spike;
				continue;
			}
			_pendingSpikes.RemoveAt(index);
			// A spike that comes due while the ability cannot run is discarded, not kept for
			// later.
			if (!CanRunAbility())
				continue;
			sprite.UpdateChild();
			var offset = GodotObject.IsInstanceValid(spike.Marker) ? GetMuzzleOffset(spike.Marker, spike.Fallback) : spike.FixedOffset;
			ShootSpike(offset + ClampSpikeJitter(offset, spike.Jitter, spike.BodyRect), ForwardShot, spike.Mask, spike.CrossLanes, spike.SpeedScale);
		}
	}

	/// <summary>
	/// Shortens the jitter so that base plus jitter stays inside bodyRect. With rect X from -14 to
	/// 14 and jitter X of 10, a base of 0 keeps 10, while a base of 8 gets 6. The result is zero
	/// when the jitter is zero or the rect is empty.
	/// </summary>
	static Vector2 ClampSpikeJitter(Vector2 baseOffset, Vector2 jitter, Rect2 bodyRect)
	{
		if (jitter == Vector2.Zero || bodyRect.Size.X <= 0f || bodyRect.Size.Y <= 0f)
			return Vector2.Zero;
		var movedOffset = baseOffset + jitter;
		var clampedOffset = new Vector2(Mathf.Clamp(movedOffset.X, bodyRect.Position.X, bodyRect.End.X), Mathf.Clamp(movedOffset.Y, bodyRect.Position.Y, bodyRect.End.Y));
		return clampedOffset - baseOffset;
	}

	void ShootSpike(Vector2 offset, Vector2 direction, int mask, bool crossLanes = false, float speedScale = 1f)
	{
		var data = new TowerDefenseProjectileCreateData("Spike")
		{
			collisionFlags = mask,
			damageFlags = 2,
			fireMethodFlags = 5,
			overridePenetrateNum = true,
			penetrateNum = 3,
		};
		var overrides = new BulletFieldSpawnOverrides
		{
			checkAllOverride = crossLanes,
			gridYOverride = gridPos.Y,
		};
		// Passes -offset.Y as the height argument and sets the speed to 335 times speedScale along
		// the direction.
		FireComponent.CreateProjectilePosition(
			this,
			null,
			-offset.Y,
			GetLogicalGlobalPosition() + offset,
			direction * (335 * speedScale),
			data,
			mask,
			camp,
			default,
			overrides);
	}

	void UpdateShooting(double delta)
	{
		// The fire cooldown floors at zero, while skill time keeps growing during actions, so a
		// skill can become due mid-action and starts once the action clears.
		_fireTime = Math.Max(0, _fireTime - delta);
		_skillTime += delta;
		if (_action != "") return;

		if (_skillTime >= 20)
		{
			// Subtracting 20 instead of zeroing carries any overflow into the next skill cycle.
			_skillTime -= 20;
			StartAction("Rise");
			return;
		}
		if (_fireTime > 0) return;
		var manager = TowerDefenseManager.Instance;
		// Scans the plant's row from its column across the map width. The first valid target ahead
		// starts Fire with a 1.5 s cooldown.
		foreach (var target in manager.characterRegistry.GetCharactersForGridWindowList(gridPos.X, gridPos.Y, manager.GetMapGridNum().X, 0))
		{
			if (!CanTargetWithAbility(target) || (target.instance.maskFlags & (GroundMask | AirMask)) == 0) continue;
			// Skips targets behind the plant relative to FireDirection.
			if ((target.GetLogicalGlobalPosition().X - GetLogicalGlobalPosition().X) * FireDirection < 0) continue;
			_fireTime = 1.5d;
			StartAction("Fire");
			return;
		}
	}

	public override Godot.Collections.Dictionary ExportVariantSave()
	{
		return new Godot.Collections.Dictionary
		{
			["fireTime"] = _fireTime,
			["skillTime"] = _skillTime,
			["action"] = _action,
			["actionFired"] = _actionFired
		};
	}

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		// Missing keys fall back to zero timers and no action.
		_fireTime = data.GetValueOrDefault("fireTime", 0d).AsDouble();
		_skillTime = data.GetValueOrDefault("skillTime", 0d).AsDouble();
		_action = data.GetValueOrDefault("action", "").AsString();
		_actionFired = data.GetValueOrDefault("actionFired", false).AsBool();
	}

	public override int GetNetworkSpecialStateRevision() => _revision;

	public override Godot.Collections.Dictionary ExportNetworkSpecialState()
	{
		return new Godot.Collections.Dictionary
		{
			["action"] = _action,
		};
	}

	public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
	{
		var action = data.GetValueOrDefault("action", "").AsString();
		// An unchanged action is ignored so its animation does not restart. Unlike StartAction,
		// this leaves _actionFired and _revision untouched.
		if (_action == action)
			return;
		_action = action;
		if (action == "Rise")
			AudioManager.Instance?.AudioPlay("Grow", AudioManagerEnum.TYPE.SFX, sync: true);
		if (_action != "")
			PlayIdleActionAnimation(_action, 0, "Idle");
	}

	public override void AttackDealDps(TowerDefenseCharacter attacker, string type, double num, double delta)
	{
		base.AttackDealDps(attacker, type, num, delta);
		// Thorns respond only to finite, positive eat damage from a living, non-invincible
		// attacker that can be targeted.
		if (type != "Eat" || !double.IsFinite(num) || num <= 0 || !double.IsFinite(delta) || delta <= 0
			|| !TowerDefenseManager.HasGameplayAuthority || !GodotObject.IsInstanceValid(attacker) || attacker.IsDie()
			|| attacker.instance.invincible || !CanTarget(attacker))
			return;

		var damage = ThornDamagePerSecond * delta;
		if ((attacker.instance.maskFlags & AirMask) != 0)
		{
			if (attacker.GetHasArmor("Balloon"))
			{
				// A balloon is popped outright and takes no thorn damage.
				attacker.instance.ArmorDelete("Balloon", true);
				return;
			}
			var colour = attacker.GetArmorFromName("BalloonColour");
			if (colour != null)
			{
				// The balloon colour armor takes the damage left after the attacker's reduction,
				// and the attacker's body is spared.
				var remaining = attacker.instance.ApplyDealHurtReduce(damage * attacker.instance.dealHurtScale);
				if (remaining > 0)
					colour.Hurt(remaining, false, default, true);
				return;
			}
		}
		attacker.Hurt(damage, false, default, true, -1);
	}

	public override void BatchUpdate(double delta)
    {
		base.BatchUpdate(delta);
		if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
		// Timers and queued spikes advance by time-scaled delta.
		var absoluteDelta = delta * GetTimerTimeScale();
		UpdatePendingSpikes(absoluteDelta);
		UpdateShooting(absoluteDelta);

		var characters = TowerDefenseManager.Instance.characterRegistry.GetCharactersForGridWindowList(gridPos.X, gridPos.Y, 0, 0);
		_passingTargets.Clear();
		foreach (var target in characters)
		{
			if (!CanTargetWithAbility(target) || (target.instance.maskFlags & AirMask) == 0)
				continue;
			// Flying zombies that can bite in flight are excluded from passing damage.
			if (target is TowerDefenseZombie bird && bird.CanBiteInFlight)
				continue;
			_passingTargets.Add(target);
		}

		// Equal to absoluteDelta times 20.
		var damage = ThornDamagePerSecond * delta * GetTimerTimeScale();
		foreach (var target in _passingTargets)
		{
			if (!CanTargetWithAbility(target))
				continue;
			target.Hurt(damage);
		}
	}
}
