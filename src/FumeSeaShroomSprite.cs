/*
 * Bobs the sprite while it can run: a timeScale-scaled timer drives a sine, so the Y offset swings
 * between -23 and -17.
 */
using Godot;
using Godot.Collections;

[Tool]
public partial class FumeSeaShroomSprite : AdobeAnimateSpriteBase
{
	public double timer;

	protected override bool RequiresDisplayFrameBatchPhysicsUpdate => true;

	public override void BatchPhysicsUpdate(double delta)
	{
		base.BatchPhysicsUpdate(delta);
		if (!CanRun())
		{
			return;
		}
		timer += delta * (double)Get("timeScale");
		offset = new Vector2(offset.X, -20.0f + (float)(Mathf.Sin(timer * 3.0) * 3.0));
	}
}
