/*
 * A sleeping peashooter that, each time it is woken, spends three seconds of scaled time angry:
 * its regular fire component is switched off while it sprays peas, and then it returns to idle or
 * sleep. Wakes come from outside through BeginWakeAnger, or repeat every five seconds while a
 * continuous wake source holds. Only the gameplay authority advances the timers in BatchUpdate.
 * The fourth wake spawns a pea burst and destroys the plant. State is saved as a dictionary and
 * sent to peers in that form, and peers replay the peas they missed as visuals only.
 */
using Godot;
using System;
using System.Collections.Generic;

[Tool]
public partial class TowerDefensePlantPeashooterSleep : TowerDefensePlant
{
	private const double AngryDuration = 3d;
	private const double CoffeeAngerInterval = 5d;
	private const int ExplosionWakeCount = 4;
	/// <summary>
	/// Index space reserved for each wake's peas: at most 3 s × 60 peas/s = 180, so the event index
	/// wakeCount*180+i never overlaps between wakes.
	/// </summary>
	private const long PeasPerWake = 30L * 6L;
	private const ulong PeaAngleSalt = 5260609UL;
	private static readonly StringName PeaName = "Pea";
	private static readonly StringName DefaultSkinName = "Default";
	private static PackedScene _peaBurst;
	private static PackedScene PeaBurst => _peaBurst ??= GD.Load<PackedScene>("uid://c4cl6w0kg0pup");

	[Export] public Marker2D firePoint;

	private FireComponent _fireComponent;
	private int _wakeCount;
	private bool _waitingForWake = true;
	/// <summary>
	/// -1 means no anger phase is running; otherwise it is the elapsed time of the current phase,
	/// from 0 to AngryDuration.
	/// </summary>
	private double _angryElapsed = -1d;
	private double _coffeeAngerElapsed;
	/// <summary>
	/// True when anger began while instance.wakeUp was false; such anger is cut short if the plant
	/// falls asleep again.
	/// </summary>
	private bool _angerRequiresWakeSource;
	private int _peasFired;
	private bool _receivedNetworkState;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint()) return;
		_fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
		UpdateTint();
	}

	protected internal override void OnSleepStateChanged()
	{
		base.OnSleepStateChanged();
		if (!IsSleep() || !TowerDefenseManager.HasGameplayAuthority) {
			return;
		}
		_coffeeAngerElapsed = 0d;
		if (_angerRequiresWakeSource) EndAnger();
		// With no anger running, the next wake will start a new phase.
		if (_angryElapsed < 0d) _waitingForWake = true;
	}

	public bool BeginWakeAnger()
	{
		if (_waitingForWake && IsNodeReady() && CanRunAbility()) {
			StartAnger();
		}
		if (_angryElapsed >= 0d && instance.wakeUp) _angerRequiresWakeSource = false;
		// True if a wake is still awaited, anger is running, or the plant is gone.
		return _waitingForWake || _angryElapsed >= 0d || isDestroy;
	}

	public override void BatchUpdate(double delta)
	{
		base.BatchUpdate(delta);
		if (Engine.IsEditorHint() || editorPreviewMode || !inGame || die || isDestroy ||
			!TowerDefenseManager.HasGameplayAuthority) {
			return;
		}
		if (IsSleep()) {
			if (_angryElapsed < 0d) _waitingForWake = true;
			return;
		}
		var coffee = sleepComponent?.HasContinuousWakeSource() ?? false;
		if (!coffee) _coffeeAngerElapsed = 0d;
		if (!CanRunAbility()) return;
		if (_waitingForWake) {
			StartAnger();
			return;
		}

		var effectiveDelta = delta * GetTimerTimeScale(countAsTick: true);
		if (coffee) {
			// Each crossing of the interval is a fresh wake. Example: coffee timer 4.5 and delta
			// 1.0 give remaining 0.5; anger steps 0.5, anger restarts, and the timer ends at 0.5.
			while (_coffeeAngerElapsed + effectiveDelta >= CoffeeAngerInterval)
			{
				var remaining = CoffeeAngerInterval - _coffeeAngerElapsed;
				// Advance any active anger first so crossing its boundary before the repeated wake is delivered.
				if (_angryElapsed >= 0d) StepAnger(remaining);
				effectiveDelta -= remaining;
				_coffeeAngerElapsed = 0d;
				StartAnger();
				// StartAnger may have exploded the plant on its fourth wake.
				if (isDestroy) return;
			}
			_coffeeAngerElapsed += effectiveDelta;
		}
		if (_angryElapsed >= 0d) StepAnger(effectiveDelta);
	}

	private void StartAnger()
	{
		_waitingForWake = false;
		// Counted before the check, so the fourth wake explodes instead of angering.
		_wakeCount++;
		UpdateTint();
		if (_wakeCount >= ExplosionWakeCount) {
			Explode();
			return;
		}

		_angryElapsed = 0d;
		_peasFired = 0;
		_angerRequiresWakeSource = !instance.wakeUp;
		SetAngryAnimation();
	}

	private void SetAngryAnimation()
	{
		// Regular firing pauses while angry and resumes in EndAnger.
		if (_fireComponent is { IsReleased: false }) _fireComponent.alive = false;
		if (sprite.clip != "Angry") sprite.SetAnimation("Angry");
	}

	private void StepAnger(double delta)
	{
		SetAngryAnimation();
		_angryElapsed = Math.Min(AngryDuration, _angryElapsed + delta);
		// 30 peas/s on wakes one and two, 60 peas/s on the third.
		var activePeasPerSecond = _wakeCount >= 3 ? 20 * 3 : 10 * 3;
		// The epsilon keeps rounding from dropping a pea, so a full phase yields exactly 90 or 180
		// peas.
		var target = (int)Math.Floor(_angryElapsed * activePeasPerSecond + 0.000001d);
		if (target > _peasFired) {
			FireAngryPeas(_peasFired, target);
			_peasFired = target;
		}
		if (_angryElapsed >= AngryDuration) EndAnger();
	}

	private void EndAnger()
	{
		_angryElapsed = -1d;
		_angerRequiresWakeSource = false;
		_waitingForWake = true;
		if (!IsSleep()) {
			sleepComponent?.CompleteWakeAction();
		}
		// Re-read after CompleteWakeAction, so the sleep state that follows that call decides
		// whether the next wake starts anger.
		_waitingForWake = IsSleep();
		sprite.SetAnimation(IsSleep() ? sleepAnimeClip : idleAnimeClip);
		if (_fireComponent is { IsReleased: false }) _fireComponent.alive = true;
	}

	private void FireAngryPeas(int first, int end, bool visualOnly = false)
	{
		var template = BulletField.BuildTemplateConfig(PeaName, DefaultSkinName);
		if (!FireComponent.TryPrepareProjectileBurstPositionByConfig(this, null, 10d,
			GetLogicalGlobalPosition(firePoint), template, instance.collisionFlags, camp,
			out var context)) return;
		// The sound plays once, with the first batch of a phase.
		if (first == 0) AudioManager.Instance?.AudioPlay("SuperGatlingPea");

		var overrides = new BulletFieldSpawnOverrides { checkAllOverride = true, suppressGameplay = visualOnly };
		for (var i = first; i < end; i++)
		{
			// Networked plants derive the id from syncId, wake count and pea index, so every peer
			// computes the same spread; others draw a random 64-bit value.
			var id = syncId >= 0
				? NetworkDeterministicSeed.ForCharacterEvent(syncId, _wakeCount * PeasPerWake + i, PeaAngleSalt)
				: ((ulong)GD.Randi() << 32) | GD.Randi();
			// The low 16 bits map linearly onto -8..+8 degrees, with 0 giving -8 and 0xffff giving
			// +8.
			var angle = Mathf.DegToRad(Mathf.Lerp(-8f, 8f, (id & 0xffffUL) / 65535f));
			FireComponent.SpawnPreparedProjectileBurstItem(context, Vector2.FromAngle(angle) * 350f, 350,
				overrides);
		}
	}

	private void Explode()
	{
		var origin = GetLogicalGlobalPosition();
		var effect = PeaBurst.Instantiate<TowerDefenseProjectileEffectCherryPea>();
		effect.num = 5;
		effect.Init(gridPos, camp, config.collisionFlags, null, groundHeight);
		effect.GlobalPosition = origin;
		TowerDefenseManager.GetCharacterNode().AddChild(effect);
		Destroy(true);
	}

	private void UpdateTint()
	{
		if (!GodotObject.IsInstanceValid(sprite)) return;
		// Tint stops deepening after three wakes.
		var t = Mathf.Min(_wakeCount, 3) / 3f;
		// Red 1 -> 2, green 1 -> 0.34, blue 1 -> 0.5.
		sprite.SetRenderSelfModulate(new Color(1f + t, 1f - 0.66f * t, 1f - 0.5f * t, 1f));
	}

	public override Godot.Collections.Dictionary ExportVariantSave() => new()
	{
		["wakeCount"] = _wakeCount,
		["waitingForWake"] = _waitingForWake,
		["angryElapsed"] = _angryElapsed,
		["coffeeAngerElapsed"] = _coffeeAngerElapsed,
		["angerHeldByBean"] = _angerRequiresWakeSource,
		["peasFired"] = _peasFired
	};

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		_wakeCount = data.GetValueOrDefault("wakeCount", 0).AsInt32();
		_waitingForWake = data.GetValueOrDefault("waitingForWake", true).AsBool();
		_angryElapsed = data.GetValueOrDefault("angryElapsed", -1d).AsDouble();
		// The clamp keeps a loaded coffee timer inside one interval.
		_coffeeAngerElapsed = Math.Clamp(data.GetValueOrDefault("coffeeAngerElapsed", 0d).AsDouble(),
			0d, CoffeeAngerInterval);
		_angerRequiresWakeSource = data.GetValueOrDefault("angerHeldByBean", false).AsBool();
		_peasFired = data.GetValueOrDefault("peasFired", 0).AsInt32();
		UpdateTint();
	}

	/// <summary>
	/// Peers receive the same fields as a save.
	/// </summary>
	public override Godot.Collections.Dictionary ExportNetworkSpecialState() => ExportVariantSave();

	// Each wake and each pea fired changes it, so the peers replay the peas.
	public override int GetNetworkSpecialStateRevision() => (int)(_wakeCount * PeasPerWake) + _peasFired;

	public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
	{
		var oldWakeCount = _wakeCount;
		var oldPeasFired = _peasFired;
		ImportVariantSave(data);
		// The first state received only sets the baseline. Replay happens only on wakes one to
		// three, when the nodes it needs are valid.
		if (_receivedNetworkState && _wakeCount is > 0 and < ExplosionWakeCount
			&& GodotObject.IsInstanceValid(instance) && GodotObject.IsInstanceValid(firePoint)) {
			// A new wake resets the pea counter, so replay starts at 0. Example: old wake 1 with
			// 40 peas and new wake 1 with 55 peas replays peas 40 to 54.
			var first = oldWakeCount == _wakeCount ? oldPeasFired : 0;
			if (first < _peasFired) {
				FireAngryPeas(first, _peasFired, true);
			}
		}
		_receivedNetworkState = true;
	}
}
