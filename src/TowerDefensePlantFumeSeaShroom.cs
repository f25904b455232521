/*
 * Runs a fume-shooting plant on the attack component "character.attack.0". Each OnAttack restarts
 * the fire particles, plays the sound and executes the attack events. The exported fire interval
 * is saved and pushed into the component's attack interval.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantFumeSeaShroom : TowerDefensePlant
{
	private double _fireInterval = 2.0;
	private AttackComponent _attackComponent;
	private GpuParticles2D _fireParticles;

	/// <summary>
	/// Forwards to the component only after the node is ready and the component is fetched. Earlier
	/// sets are only stored.
	/// </summary>
	[Export] public double fireInterval { get => _fireInterval; set { _fireInterval = value; if (IsNodeReady() && _attackComponent != null) _attackComponent.attackInterval = _fireInterval; } }

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint()) return;
		_attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
		_attackComponent.OnAttack += Attack;
		_fireParticles = GetNode<GpuParticles2D>("%FireParticles");
		// Sets check segment 0 to 6.5 grid cells along X. For example, an 80-wide cell gives 520.
		_attackComponent.SetCheckAreaSegmentLengthX(0, TowerDefenseManager.Instance.GetMapGridSize().X * 6.5f);
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		// Unsubscribes only while the component isn't released.
		if (_attackComponent is { IsReleased: false })
			_attackComponent.OnAttack -= Attack;
	}

	public void Attack()
	{
		_fireParticles.Restart();
		AudioManager.Instance.AudioPlay("Fume", AudioManagerEnum.TYPE.SFX, 0.0, true, false);
		_attackComponent.AttackEventExecute();
	}

	public override Dictionary ExportVariantSave()
	{
		return new Dictionary { ["fireInterval"] = fireInterval };
	}

	public override void ImportVariantSave(Dictionary data)
	{
		fireInterval = (double)data.GetValueOrDefault("fireInterval", 2.0);
	}
}
