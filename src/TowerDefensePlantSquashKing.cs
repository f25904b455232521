/*
 * Squash plant that fetches its attack and squash components outside the editor.
 */
using System.ComponentModel;
using Godot;
using Godot.Collections;

[Tool]
public partial class TowerDefensePlantSquashKing : TowerDefensePlant
{
	public AttackComponent attackComponent;
	public SquashComponent squashComponent;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint())
			return;
		attackComponent = componentManager.GetRuntime<AttackComponent>("character.attack.0");
		squashComponent = componentManager.GetRuntime<SquashComponent>();
	}

	public override void IdleProcessing(double delta)
	{
		base.IdleProcessing(delta);
		// Copied on every idle tick, so the sprite keeps following any change to the plant's time
		// scale.
		sprite.timeScale = timeScale;
	}
}
