/*
 * Shakes the sprite on batched physics updates: the offset resets to (-40,-40) plus -1, 0 or 1 per
 * axis, so jitter never drifts.
 */
using Godot;

[Tool]
public partial class CherryPeaSprite : AdobeAnimateSpriteBase
{
    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => true;

    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun())
            return;
        offset = new Vector2(-40, -40)
                 + new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
    }
}
