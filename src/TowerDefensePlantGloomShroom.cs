/*
 * Spawns a projectile effect at this plant's logical position each time its attack component
 * fires. At runtime, ready fetches the component and subscribes Attack to its attack event.
 * Leaving the tree unsubscribes Attack and re-entering resubscribes it. The fire interval is saved
 * and loaded, defaulting to 2.0.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantGloomShroom : TowerDefensePlant
{
	private static PackedScene _TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM;
	private AttackComponent _attackComponent;
	private static PackedScene TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM
	{
		get
		{
			// The scene is loaded on first access and cached in a static field shared by every
			// instance.
			return _TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM ?? (_TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM = GD.Load<PackedScene>("uid://bto1eksfijahm"));
		}
	}
	private double _fireInterval = 2.0;
	[Export] public double fireInterval
	{
		get => _fireInterval;
		set
		{
			_fireInterval = value;
			// Import can set this before _Ready assigns the component; the value is then only
			// stored.
			if (!IsNodeReady() || _attackComponent is null)
				return;
			if (_attackComponent?.IsReleased is false)
			{
				_attackComponent.attackInterval = (float)value;
			}
		}
	}
	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint())
			return;
		_attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
		_attackComponent.OnAttack += Attack;
		_attackComponent.SetCheckAreaGridRadius(Vector2I.One);
	}
	public override void _EnterTree()
	{
		base._EnterTree();
		// The first entry happens before ready, so this guard keeps _Ready's subscription from
		// being doubled.
		if (!IsNodeReady() || Engine.IsEditorHint())
			return;
		if (_attackComponent?.IsReleased is false)
		{
			_attackComponent.OnAttack += Attack;
		}
	}
	public override void _ExitTree()
	{
		base._ExitTree();
		if (_attackComponent?.IsReleased is false)
		{
			_attackComponent.OnAttack -= Attack;
		}
	}
	public override void Cover(TowerDefenseCharacter character)
	{
		base.Cover(character);
		if (character.config.name == "PlantFumeShroom" && character.instance.wakeUp)
		{
			instance.wakeUp = true;
		}
	}

	public void Attack()
	{
		var projectile = TOWER_DEFENSE_PROJECTILE_EFFECT_GROOM.Instantiate<TowerDefenseProjectileEffectBase>();
		projectile.Init(gridPos, camp, config.collisionFlags, null, groundHeight);
		projectile.GlobalPosition = GetLogicalGlobalPosition();
		TowerDefenseManager.GetCharacterNode().AddChild(projectile);
	}

	public override Dictionary ExportVariantSave()
	{
		return new Dictionary()
		{
			{ "fireInterval", fireInterval }
		};
	}
	public override void ImportVariantSave(Dictionary data)
	{
		// A missing key falls back to 2.0, and assigning through the property reaches a live
		// component.
		fireInterval = data.ContainsKey("fireInterval") ? data["fireInterval"].AsDouble() : 2.0;
	}
}
