/*
 * A plant that, each time its 20-second "Magic" timer fires, collects enemy characters that can be
 * transformed and starts an Attack animation. On that animation's "attack" event it throws a
 * zero-damage projectile at one random target. BatchUpdate scales the timer, keeps a pending
 * Attack clip playing, watches its cell for a newly placed pinata and restarts the timer if it has
 * stopped. A pinata appearing, or the plant's destruction (once only), throws three magics. The
 * three state flags are written to saves and to network sync.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
/// <summary>
/// 魔法南瓜：每 20 秒向一个可变形的敌方目标施放 0 伤害的魔法（睡眠时不施放）。
/// 同格放上皮纳塔或自身被摧毁时连续施放三次。
/// </summary>
[Tool]
public partial class TowerDefensePlantPumpkinWizard : TowerDefensePlant
{
	private const string TransformName = "ZombieImp";
	private const bool ExcludeImpFamily = true;
	private const string PinataName = "PlantPinata";
	private const string MiniPinataName = "PlantMiniPinata";

	private CharacterTimerComponent _timerComponent;

	/// <summary>
	/// Reused buffer that FindTargets clears and refills before every use.
	/// </summary>
	private readonly List<TowerDefenseCharacter> _targets = new();
	/// <summary>
	/// Set when Timeout starts an Attack. Cleared by the attack event or by the clip completing.
	/// While set, further timeouts do not start another cast.
	/// </summary>
	private bool _castPending;
	private bool _deathCast;
	/// <summary>
	/// Pinata state from the last check, so a cast fires only when it changes from absent to
	/// present and not every frame.
	/// </summary>
	private bool _pinataPresent;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint() || editorPreviewMode || !inGame)
		{
			return;
		}

		_timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
		BindBattlefieldAbilities();
	}

	protected override void BindBattlefieldAbilities()
	{
		// `?.IsReleased == false` holds only for a non-null, unreleased component; a null
		// component yields null, which is not false.
		if (_timerComponent?.IsReleased == false)
		{
			_timerComponent.OnTimeout += Timeout;
		}
	}

	public override void _ExitTree()
	{
		if (_timerComponent?.IsReleased == false)
		{
			_timerComponent.OnTimeout -= Timeout;
		}
		base._ExitTree();
	}

	public override void BatchUpdate(double delta)
	{
		if (!Engine.IsEditorHint())
		{
			if (_timerComponent?.IsReleased == false)
			{
				// Coffee and slows already scale the delta the timer gets (through timeScale);
				// outside a game the timer stops.
				_timerComponent.timeScale = inGame ? 1.0 : 0.0;
			}
		}

		base.BatchUpdate(delta);

		if (Engine.IsEditorHint() || !inGame || isDestroy || die || !TowerDefenseManager.HasGameplayAuthority)
		{
			return;
		}

		if (_castPending)
		{
			bool canRunAbility = CanRunAbility();
			sprite.timeScale = canRunAbility ? GetTimerTimeScale(true) : 0.0;
			// Restart Attack if another clip replaced it, or if it finished before the pending
			// cast was consumed.
			if (canRunAbility && (sprite.clip != "Attack" || sprite.clipOver))
			{
				PlayIdleActionAnimation("Attack", 0.0, "Idle");
			}
		}

		CheckPinataPlaced();

		// 保险：若因时序缺失而未运行（极端情况下防止计时器停摆）
		if (_timerComponent?.IsReleased != false)
		{
			return;
		}
		if (!_timerComponent.IsRunning("Magic"))
		{
			_timerComponent.Run("Magic", 20.0);
		}
	}

	private void CheckPinataPlaced()
	{
		// Returning early leaves _pinataPresent unchanged, so a pinata placed while the ability is
		// blocked still triggers once it can run.
		if (!CanRunAbility())
		{
			return;
		}

		bool hasPinata = HasPinataInCell();
		// Example: the pinata is placed, so hasPinata is true and the stored flag false, and three
		// magics are thrown. On the next frame both are true and nothing happens. If the pinata is
		// removed and then replaced, it fires again.
		if (hasPinata && !_pinataPresent)
		{
			ThrowThreeMagic();
		}
		_pinataPresent = hasPinata;
	}

	private bool HasPinataInCell()
	{
		if (!GodotObject.IsInstanceValid(cell))
		{
			return false;
		}

		foreach (TowerDefenseCharacter character in cell.GetCharacterList())
		{
			if (character == this || character is not TowerDefensePlant)
			{
				continue;
			}
			if (!GodotObject.IsInstanceValid(character) || character.die || character.nearDie || character.isDestroy || character.instance.hologram)
			{
				continue;
			}
			string name = character.config?.name;
			if (name == PinataName || name == MiniPinataName)
			{
				return true;
			}
		}
		return false;
	}

	private void ThrowThreeMagic()
	{
		FindTargets();
		Vector2I mapGridNum = TowerDefenseManager.Instance.GetMapGridNum();

		// Each pick is removed from the list, so targets do not repeat. With two targets, the
		// third throw goes to a random cell with X in 1..X and Y in 1..Y inclusive. If the grid
		// size is zero, that throw is skipped.
		for (int i = 0; i < 3; i++)
		{
			if (_targets.Count > 0)
			{
				int index = GD.RandRange(0, _targets.Count - 1);
				ThrowMagic(_targets[index]);
				_targets.RemoveAt(index);
			}
			else if (mapGridNum.X > 0 && mapGridNum.Y > 0)
			{
				ThrowMagic(null, new Vector2I(GD.RandRange(1, mapGridNum.X), GD.RandRange(1, mapGridNum.Y)));
			}
		}
	}

	private void FindTargets()
	{
		_targets.Clear();
		foreach (Variant characterVariant in TowerDefenseManager.Instance.GetCampTarget(camp, true))
		{
			// The cast assumes every Variant wraps a TowerDefenseCharacter.
			TowerDefenseCharacter character = (TowerDefenseCharacter)(GodotObject)characterVariant;
			if (TowerDefenseCharacterEventTransform.CanTransform(character, TransformName, ExcludeImpFamily))
			{
				_targets.Add(character);
			}
			else if (TowerDefenseCharacterEventTransform.IsEnemyTransformablePlant(character, camp))
			{
				_targets.Add(character);
			}
		}
	}

	private void Timeout(string timerName)
	{
		if (timerName != "Magic" || !TowerDefenseManager.HasGameplayAuthority || die || isDestroy)
		{
			return;
		}
		// The timer is rerun before the remaining checks, so the cycle continues even when this
		// cast is skipped.
		_timerComponent.Run("Magic", 20.0);
		if (_castPending || instance.sleep || sprite.pause)
		{
			return;
		}

		FindTargets();
		if (_targets.Count == 0)
		{
			return;
		}

		_castPending = true;
		PlayIdleActionAnimation("Attack", 0.0, "Idle");
	}

	public override void AnimeEvent(string command, Variant argument)
	{
		base.AnimeEvent(command, argument);
		// Only the "attack" event of a pending cast throws, and clearing the flag first limits it
		// to one projectile per animation. Targets are fetched again because they may have changed
		// since Timeout.
		if (!CanRunAbility() || command != "attack" || !_castPending || !TowerDefenseManager.HasGameplayAuthority)
		{
			return;
		}
		_castPending = false;
		FindTargets();
		if (_targets.Count > 0)
		{
			ThrowMagic(_targets[GD.RandRange(0, _targets.Count - 1)]);
		}
	}

	public override void AnimeCompleted(string clip)
	{
		base.AnimeCompleted(clip);
		if (clip == "Attack" && CanRunAbility())
		{
			// Completion also clears a pending cast whose event never threw, so the next timeout
			// can cast.
			_castPending = false;
			sprite.SetAnimation("Idle", true, 0.0);
		}
	}

	private void ThrowMagic(TowerDefenseCharacter target, Vector2I emptyGrid = new Vector2I())
	{
		// A null or invalid target falls back to the plant position of emptyGrid, which defaults
		// to (0,0).
		Vector2 targetPosition = GodotObject.IsInstanceValid(target)
			? target.GetLogicalGlobalPosition()
			: TowerDefenseManager.GetMapCellPlantPos(emptyGrid);

		const int fireMethod = 2;
		TowerDefenseProjectileCreateData projectileData = new TowerDefenseProjectileCreateData(new StringName("PumpkinWizard"))
		{
			baseDamage = 0,
			damageFlags = 0,
			fireMethodFlags = fireMethod,
			collisionFlags = 0,
		};
		// The catapult arc runs from the FireMarker node to the target position, with the row
		// taken from the target position's grid Y.
		BulletFieldSpawnOverrides spawnOverrides = new BulletFieldSpawnOverrides
		{
			gridYOverride = TowerDefenseManager.Instance.GetMapGridPos(targetPosition).Y,
			fireMethodFlagsOverride = fireMethod,
			catapultStartPositionOverride = GetLogicalGlobalPosition(GetNode<Marker2D>("SpriteGroup/TransformPoint/PumpkinWizard/AdobeAnimateSlot/FireMarker")),
			catapultTargetPositionOverride = targetPosition,
		};
		FireComponent.CreateProjectilePositionByData(null, target, 0.0, targetPosition, Vector2.Zero, projectileData, 0, camp, default(Vector2), spawnOverrides);
	}

	public override void DestroySet()
	{
		base.DestroySet();
		// _deathCast keeps the three-magic death cast from running twice if DestroySet is called
		// again.
		if (_deathCast || !TowerDefenseManager.HasGameplayAuthority)
		{
			return;
		}
		_deathCast = true;
		ThrowThreeMagic();
	}

	public override Dictionary ExportVariantSave()
	{
		return new Dictionary
		{
			["castPending"] = _castPending,
			["deathCast"] = _deathCast,
			["pinataPresent"] = _pinataPresent,
		};
	}

	public override void ImportVariantSave(Dictionary data)
	{
		// Missing keys default to false.
		_castPending = DictionaryExtensions.GetValueOrDefault(data, "castPending", false).AsBool();
		_deathCast = DictionaryExtensions.GetValueOrDefault(data, "deathCast", false).AsBool();
		_pinataPresent = DictionaryExtensions.GetValueOrDefault(data, "pinataPresent", false).AsBool();
	}

	public override Dictionary ExportNetworkSpecialState()
	{
		// Network sync reuses the save format.
		return ExportVariantSave();
	}

	public override void ImportNetworkSpecialState(Dictionary data)
	{
		ImportVariantSave(data);
	}
}
