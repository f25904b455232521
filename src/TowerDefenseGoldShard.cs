/*
 * A coin pickup that leaves the "Coin" group once ready and collects through the base class.
 */
using Godot;

[GlobalClass]
public partial class TowerDefenseGoldShard : TowerDefenseCoinBase
{
	public override void _Ready()
	{
		if (Engine.IsEditorHint())
			return;
		base._Ready();
		RemoveFromGroup("Coin");
	}

	public override void Collection()
	{
		base.Collection();
	}
}
