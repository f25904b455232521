/*
 * Refresh pops the sprite in, scaling it from zero to 1.5 times size over 0.25 seconds.
 */
using Godot;

public partial class ProjectilePuffShroomPuffBig : Sprite2D
{
	public virtual void Refresh()
	{
		CreateTween().TweenProperty(this, "scale", Vector2.One * 1.5f, 0.25f).From(Vector2.Zero);
	}
}
