/*
 * Runs a plant that attacks in one of two ways: through its attack component's own event, or by
 * launching a burst of named spore projectiles. _Ready captures components and calls
 * ApplyShotParameters, which turns on either the attack component or the spore fire component and
 * copies the current _form values into it. ApplyPowerShroomForm, triggered by the export flag or
 * network spawn data, replaces the form with a smaller, multi-shot setup. When the attack
 * component fires, Attack either runs its event or starts a burst that FirePendingSpores drains
 * over BatchUpdate ticks. Export and import carry the form, burst counter and timer.
 */
using Godot;
using System.Linq;

[Tool]
public partial class TowerDefensePlantFumeShroom : TowerDefensePlant, INetworkSpawnStateReceiver
{
	/// <summary>
	/// Current form values read by every shot path. A damage of -1 and a penetrate count of 0 are
	/// the defaults until a form or save replaces them; penetrateNum 0 leaves penetration
	/// untouched.
	/// </summary>
	private (float bodyScale, float fireLength, float projectileScale, double projectileDamage,
		int penetrateNum, double projectileInterval) _form = (1, 4.5f, 1, -1, 0, 0);
	/// <summary>
	/// Body scale already applied to the transform, so rescaling multiplies by new over applied
	/// instead of compounding.
	/// </summary>
	private float _appliedBodyScale = 1;
	private Vector2 _shadowScaleBasis = Vector2.One;
	private TowerDefenseEnum.CHARACTER_HEIGHT? _plantHeight;
	private bool _bodyReady;
	private AttackComponent _attackComponent;
	private FireComponent _sporeFire;
	private GpuParticles2D _fireParticles;
	private double _fireInterval = 1.5;
	private int _fireNum = 1;
	private string _projectileName = string.Empty;
	/// <summary>
	/// Shots left in the current burst; above zero also blocks a new burst from starting.
	/// </summary>
	private int _remainingShots;
	private double _nextShotTime;

	[Export]
	public bool powerShroomForm;

	[Export]
	public double fireInterval
	{
		get => _fireInterval;
		set
		{
			_fireInterval = value;
			// Has no effect until _Ready has found the attack component.
			ApplyShotParameters();
		}
	}

	protected override bool AppliesFormBodyScale => powerShroomForm;

	internal void ApplyPowerShroomForm()
	{
		_plantHeight = TowerDefenseEnum.CHARACTER_HEIGHT.LOW;
		// Uses the config's placement scale X when in power form and that scale was customised,
		// otherwise 0.43.
		var bodyScale = powerShroomForm && config is TowerDefensePlantConfig baseConfig &&
						baseConfig.placementAnimeScale != Vector2.One
			? baseConfig.placementAnimeScale.X
			: 0.43f;
		// Penetrate -1 is nonzero, so it turns on the penetrate override; interval 0 makes shots
		// in a burst fire together.
		_form = (bodyScale, 4f, 0.5f, 10d, -1, 0d);
		_fireInterval = 1.5;
		_fireNum = 4;
		_projectileName = "Puff";
		ApplyFormBody();
		ApplyShotParameters();
	}


	void INetworkSpawnStateReceiver.ImportNetworkSpawnState(Godot.Collections.Dictionary data)
	{
		if (data.GetValueOrDefault(TowerDefensePlantPowerShroom.FormSpawnKey, false).AsBool())
		{
			ApplyPowerShroomForm();
		}
	}

	private void ApplyFormBody()
	{
		// Before _Ready, only _form changes; _Ready calls this again to apply it.
		if (!_bodyReady)
		{
			return;
		}

		if (_plantHeight.HasValue)
		{
			instance.height = _plantHeight.Value;
		}

		if (_appliedBodyScale == _form.bodyScale)
		{
			return;
		}

		// Example: applied 1 and new 0.43 multiplies the scale by 0.43; moving later from 0.43 to
		// 0.86 doubles it.
		SetVisualScale(transformPoint.Scale * (_form.bodyScale / _appliedBodyScale));
		_appliedBodyScale = _form.bodyScale;
	}

	private TowerDefenseProjectileCreateData ConfigureSporeFire(FireComponent fire)
	{
		// Returns null when the component is unusable or its first check does not spawn a single
		// projectile, and the caller then skips penetration setup.
		if (fire == null || fire.IsReleased || fire.fireCheckList.Count == 0 ||
			fire.fireCheckList[0].projectile is not FireComponentProjectileSingle projectileConfig)
		{
			return null;
		}

		fire.fireNum = _fireNum;
		fire.fireInterval = (float)fireInterval;
		fire.fireLength = _form.fireLength;
		fire.checkLength = _form.fireLength;
		projectileConfig.projectileName = _projectileName;
		var projectileData = projectileConfig.projectileData;
		projectileData.baseDamage = _form.projectileDamage;
		projectileData.scale = Vector2.One * _form.projectileScale;
		// Clears the cached config so the changed damage and scale take effect.
		projectileData.InvalidateConfigCache();
		return projectileData;
	}

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint()) return;
		// Read before ApplyFormBody rescales anything, so ImportVariantSave can restore the
		// unscaled shadow basis.
		_shadowScaleBasis = shadowComponent?.saveTransformPointScale ?? Vector2.One;
		_bodyReady = true;
		ApplyFormBody();

		_attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
		_sporeFire = componentManager.GetRuntime<FireComponent>("character.fire");
		_fireParticles = GetNode<GpuParticles2D>("%FireParticles");
		BindBattlefieldAbilities();
		// Needs the components above, because ApplyShotParameters returns early without the attack
		// component.
		if (powerShroomForm) ApplyPowerShroomForm();
		ApplyShotParameters();
	}
	private void ApplyShotParameters()
	{
		if (_attackComponent == null || _attackComponent.IsReleased) return;
		// The spore fire component handles shots only when a projectile is named and the burst has
		// no delay between shots.
		bool multipleSporeShots = !string.IsNullOrEmpty(_projectileName) && _form.projectileInterval <= 0;
		if (_sporeFire is { IsReleased: false })
		{
			if (_sporeFire.Alive != multipleSporeShots)
			{
				// Switching modes drops any burst in progress, and only one of the two components
				// stays alive.
				_remainingShots = 0;
				_attackComponent.SetAlive(!multipleSporeShots);
				_sporeFire.SetAlive(multipleSporeShots);
			}

			if (multipleSporeShots)
			{
				var projectileData = ConfigureSporeFire(_sporeFire);
				if (projectileData == null) return;
				const int penetrateMethod = 4;
				projectileData.overridePenetrateNum = _form.penetrateNum != 0;
				projectileData.penetrateNum = _form.penetrateNum;
				// Sets or clears bit 4 of the flags to match the override.
				_ = projectileData.overridePenetrateNum
					? projectileData.fireMethodFlags |= penetrateMethod
					: projectileData.fireMethodFlags &= ~penetrateMethod;
				return;
			}
		}
		_attackComponent.attackInterval = fireInterval;
		// Range becomes grid width times fire length, for example 4.5 cells of width 80 give 360.
		_attackComponent.SetCheckAreaSegmentLengthX(0, TowerDefenseManager.Instance.GetMapGridSize().X * _form.fireLength);
	}

	protected override void BindBattlefieldAbilities()
	{
		if (_attackComponent is not { IsReleased: false }) return;
		_attackComponent.OnAttack += Attack;
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		if (_attackComponent is not { IsReleased: false }) return;
		_attackComponent.OnAttack -= Attack;
	}

	public void Attack()
	{
		// While the spore fire component is alive it does the shooting itself.
		if (_sporeFire is { Alive: true }) return;
		_fireParticles.Restart();
		AudioManager.Instance.AudioPlay("Fume");
		if (string.IsNullOrEmpty(_projectileName))
		{
			_attackComponent.AttackEventExecute();
			return;
		}
		// Only the gameplay authority starts bursts, and a running burst is not restarted.
		if (!TowerDefenseManager.HasGameplayAuthority || _remainingShots > 0) return;
		_remainingShots = _fireNum;
		_nextShotTime = 0;
		FirePendingSpores();
	}

	public override void BatchUpdate(double delta)
	{
		base.BatchUpdate(delta);
		if (_remainingShots <= 0 || !TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
		// The timer counts down in scaled time and fires once it reaches zero.
		_nextShotTime -= delta * GetTimerTimeScale(false);
		if (_nextShotTime <= 0) FirePendingSpores();
	}

	private void FirePendingSpores()
	{
		var projectileConfig = new TowerDefenseProjectileCreateData(_projectileName) { baseDamage = _form.projectileDamage, scale = Vector2.One * _form.projectileScale }.BuildConfig();
		if (!GodotObject.IsInstanceValid(projectileConfig))
		{
			// An unbuildable projectile ends the burst instead of retrying every tick.
			_remainingShots = 0;
			return;
		}
		if (_form.penetrateNum != 0)
		{
			projectileConfig.fireMethodFlags |= (int)TowerDefenseEnum.PROJECTILE_FIRE_METHOD_FLAG.PENETRATE;
			projectileConfig.penetrateNum = _form.penetrateNum;
		}
		bool isZombie = camp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE;
		var spawnBase = GetLogicalGlobalPosition() + new Vector2(isZombie ? -14 : 14, -9);
		var velocity = new Vector2(isZombie ? -300 : 300, 0);
		do
		{
			// Spreads shots evenly around the centre: with four shots the offsets are -4.5, -1.5,
			// 1.5 and 4.5.
			float shotOffset = (_fireNum - _remainingShots - (_fireNum - 1) * 0.5f) * 3;
			FireComponent.CreateProjectilePositionByConfig(this, null, 0, spawnBase + new Vector2(0, shotOffset), velocity, projectileConfig,
				1, camp, Vector2.Zero,
				new BulletFieldSpawnOverrides { gridYOverride = gridPos.Y, fireLengthOverride = _form.fireLength });
			_remainingShots--;
			// Zero interval keeps the timer at or below zero, so the loop fires the whole burst in
			// one call; a positive interval leaves the rest for BatchUpdate.
			_nextShotTime += _form.projectileInterval;
		} while (_remainingShots > 0 && _nextShotTime <= 0);
	}

	public override Godot.Collections.Dictionary ExportVariantSave()
	{
		var data = new Godot.Collections.Dictionary
		{
			["bodyScale"] = _form.bodyScale,
			["fireInterval"] = fireInterval,
			["fireNum"] = _fireNum,
			["fireRange"] = _form.fireLength,
			["projectileName"] = _projectileName,
			["projectileDamage"] = _form.projectileDamage,
			["projectileScale"] = _form.projectileScale,
			["penetrateNum"] = _form.penetrateNum,
			["projectileInterval"] = _form.projectileInterval,
			["remainingShots"] = _remainingShots,
			["nextShotTime"] = _nextShotTime,
		};
		if (_plantHeight.HasValue)
		{
			data["plantHeight"] = (int)_plantHeight.Value;
		}
		return data;
	}

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		_fireInterval = data.GetValueOrDefault("fireInterval", _fireInterval).AsDouble();
		// At least one shot, so the remaining-shot clamp below keeps a valid range.
		_fireNum = Mathf.Max(1, data.GetValueOrDefault("fireNum", _fireNum).AsInt32());
		_projectileName = data.GetValueOrDefault("projectileName", _projectileName).AsString();
		_form.fireLength = data.GetValueOrDefault("fireRange", _form.fireLength).AsSingle();
		_form.projectileDamage = data.GetValueOrDefault("projectileDamage", _form.projectileDamage).AsDouble();
		_form.projectileScale = data.GetValueOrDefault("projectileScale", _form.projectileScale).AsSingle();
		_form.penetrateNum = data.GetValueOrDefault("penetrateNum", _form.penetrateNum).AsInt32();
		_form.projectileInterval = data.GetValueOrDefault("projectileInterval", _form.projectileInterval).AsDouble();

		if (data.TryGetValue("plantHeight", out var plantHeightValue))
		{
			_plantHeight = (TowerDefenseEnum.CHARACTER_HEIGHT)plantHeightValue.AsInt32();
			if (_bodyReady)
			{
				instance.height = _plantHeight.Value;
			}
		}

		// Runs before the burst state is restored, because a mode switch here would zero
		// _remainingShots.
		ApplyShotParameters();

		// Scales of zero or below are ignored, keeping the current body scale.
		if (data.TryGetValue("bodyScale", out var bodyScaleValue) && bodyScaleValue.AsSingle() > 0)
		{
			_form.bodyScale = bodyScaleValue.AsSingle();
			if (_form.bodyScale != 1 && shadowComponent is { IsReleased: false } shadow)
			{
				// When the saved scale differs from the one applied, the visual scale comes from
				// the shadow's saved transform scale, and the shadow's basis is then reset to the
				// value captured in _Ready.
				if (_appliedBodyScale != _form.bodyScale) SetVisualScale(shadow.saveTransformPointScale);
				shadow.saveTransformPointScale = _shadowScaleBasis;
				shadow.MarkDirty();
			}
			_appliedBodyScale = _form.bodyScale;
		}

		// Saved counts above the shot total are cut down, so 6 with four shots becomes 4.
		_remainingShots = Mathf.Clamp(data.GetValueOrDefault("remainingShots", 0).AsInt32(), 0, _fireNum);
		_nextShotTime = data.GetValueOrDefault("nextShotTime", 0.0).AsDouble();
	}
}
