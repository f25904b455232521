/*
 * Hooks the fume effect to the attack component's attack event. Setup is skipped in the editor and
 * in preview mode. The handler is unbound when the node leaves the tree.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantFrostShroom : TowerDefensePlant
{
	private AttackComponent _attackComponent;

	private GpuParticles2D _fireParticles;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint() || editorPreviewMode)
		{
			return;
		}
		_attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
		_fireParticles = GetNode<GpuParticles2D>("%FireParticles");
		BindBattlefieldAbilities();
		// Segment 0 of the check area spans six map grid cells along X; for example, a 80-unit
		// grid gives 480.
		_attackComponent.SetCheckAreaSegmentLengthX(0, TowerDefenseManager.Instance.GetMapGridSize().X * 6f);
	}

	protected override void BindBattlefieldAbilities()
	{
		// The null-conditional guard also skips binding when _Ready returned early, because
		// _attackComponent is still null then.
		if (_attackComponent?.IsReleased == false)
		{
			_attackComponent.OnAttack += Attack;
		}
	}

	public override void _ExitTree()
	{
		if (_attackComponent?.IsReleased == false)
		{
			_attackComponent.OnAttack -= Attack;
		}
		base._ExitTree();
	}

	public void Attack()
	{
		_fireParticles.Restart();
		AudioManager.Instance.AudioPlay("Fume");
		// Particles and sound play on every peer, but the damaging attack event runs only with
		// gameplay authority.
		if (TowerDefenseManager.HasGameplayAuthority)
		{
			_attackComponent.AttackEventExecute();
		}
	}
}
