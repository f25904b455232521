/*
 * Deals a series of splash hits. One hit lands at once when the node enters the tree, then one
 * more on each timeout of its child Timer. Each hit plays a splat sound, spawns a one-shot
 * particle effect under the character node and creates a 1.5-scaled explosion on the target or, if
 * the target is gone, at this node's raised position.
 */
using Godot;
using Godot.Collections;
using System;

[GlobalClass]
public partial class TowerDefenseProjectileEffectGloomSquidBig : TowerDefenseProjectileEffectBase
{
	

	public int num = 4;
	public override bool HasPendingAttack => num > 0;
	private static PackedScene gloomSquidBigSplatsScene = null;
	private static PackedScene GLOOM_SQUID_BIG_SPLATS_SCENE => gloomSquidBigSplatsScene ??= GD.Load<PackedScene>("uid://cigw4jxihfp0r");

	// Called when the node enters the scene tree for the first time.
	public override void _Ready()
	{
		GetNode<Timer>("Timer").Timeout += AttackCreate;
		AttackCreate();
	}



	public void AttackCreate()
	{
		// The count drops before each hit, so with num 4 the _Ready call plus three timeouts give
		// four hits, and the fourth hit frees the node.
		num--;

		AudioManager.Instance.AudioPlay("SplatNormal", AudioManagerEnum.TYPE.SFX);

		Node2D characterNode = TowerDefenseManager.GetCharacterNode();

		var node = GLOOM_SQUID_BIG_SPLATS_SCENE.Instantiate<TowerDefenseEffectParticlesOnce>();
		node.objectId = ObjectManagerConfig.OBJECT.NOONE;
		characterNode.AddChild(node);
		node.Refresh();
		node.gridPos = gridPos;


		if (!IsInstanceValid(target))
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
