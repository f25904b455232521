using Godot;

/// <summary>
/// The ground shadow under a projectile or character: a child node drawn behind its owner.
/// </summary>
public static class TowerDefenseShadowVisual
{
	public static Node2D Create(Node2D owner)
	{
		var shadow = new Sprite2D { Name = "Shadow", ShowBehindParent = true };
		owner.AddChild(shadow);
		return shadow;
	}
}
