/*
 * Refresh pops the sprite in, scaling it from zero to full size over 0.25 seconds.
 */
using Godot;

public partial class ProjectilePuffShroomPuff : Sprite2D
{
	public virtual void Refresh()
	{
		CreateTween().TweenProperty(this, "scale", Vector2.One, 0.25f).From(Vector2.Zero);
	}
}
