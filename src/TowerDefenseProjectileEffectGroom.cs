/*
 * Repeats a splash hit with its own splat scene. One hit lands immediately in _Ready and one more
 * on each Timer timeout. Each hit spawns particles and an explosion at the target raised by 50, or
 * at this node raised by height, until num runs out.
 */
using Godot;
using Godot.Collections;
using System;

[GlobalClass]
public partial class TowerDefenseProjectileEffectGroom : TowerDefenseProjectileEffectBase
{
	

	public int num = 4;
	public override bool HasPendingAttack => num > 0;
	private static PackedScene gloomSplatsScene = null;
	/// <summary>
	/// The scene loads on first use and stays cached in the static field for every instance.
	/// </summary>
	private static PackedScene GLOOM_SPLATS_SCENE => gloomSplatsScene ??= GD.Load<PackedScene>("uid://djchpnx8iwbpe");

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		GetNode<Timer>("Timer").Timeout += AttackCreate;
		AttackCreate();
	}

	

public void AttackCreate()
{
	num--;

	AudioManager.Instance.AudioPlay("SplatNormal", AudioManagerEnum.TYPE.SFX);
	
	Node2D characterNode = TowerDefenseManager.GetCharacterNode();

	var node = GLOOM_SPLATS_SCENE.Instantiate<TowerDefenseEffectParticlesOnce>();
	node.objectId = ObjectManagerConfig.OBJECT.NOONE;
	characterNode.AddChild(node);
	node.Refresh();
	node.gridPos = gridPos;

	
	// A freed or missing target falls back to this node's own position lifted by height, so the
	// burst still lands where the projectile is.
	if(!IsInstanceValid(target))
	{
		node.GlobalPosition = GlobalPosition - new Vector2(0, height);

			Array<TowerDefenseCharacter> exclude = new Array<TowerDefenseCharacter>();

			TowerDefenseExplode.CreateExplode(GlobalPosition - new Vector2(0, height), new Vector2(1.5f, 1.5f), Eventlist, exclude, camp, collisionFlag);
		}
	else
	{
		Vector2 targetPosition = target.GetLogicalGlobalPosition(target.transformPoint) - new Vector2(0, 50);

		node.GlobalPosition = targetPosition;

		Array<TowerDefenseCharacter> exclude = new Array<TowerDefenseCharacter>();

		TowerDefenseExplode.CreateExplode(targetPosition, new Vector2(1.5f, 1.5f), Eventlist, exclude, camp, collisionFlag);
	}



	if (num <= 0)
	{
		QueueFree();
	}
}
}
