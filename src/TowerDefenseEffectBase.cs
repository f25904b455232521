/*
 * Registers the node in the "Effect" group once it is ready, after the base setup.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseEffectBase : TowerDefenseGroundItemBase
{
	public override void _Ready()
	{
		base._Ready();
		AddToGroup("Effect", true);
	}
}
