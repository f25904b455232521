/*
 * Each batch physics tick while CanRun allows, the sprite offset is reset to (-40, -40) plus up to
 * one unit of random jitter per axis.
 */
using Godot;

[Tool]
public partial class DoomShroomGarSprite : AdobeAnimateSpriteBase
{
    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => true;

    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun())
        {
            return;
        }
        // The jitter is drawn fresh around a fixed base, so it never builds up across ticks.
        offset = new Vector2(-40, -40)+
                 new Vector2((float)GD.RandRange(-1.0, 1.0),
                     (float)GD.RandRange(-1.0, 1.0));
    }
}
