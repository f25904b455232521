/*
 * Shakes the firework sprite every batch physics update by jittering its drawn offset around a
 * fixed base point.
 */
using Godot;

[Tool]
[GlobalClass, ScriptPath("res://Asset/Anime/Character/Plant/Special/Firework/FireworkSprite.cs")]
public partial class FireworkSprite : AdobeAnimateSpriteBase
{
    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => true;
    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun()) return;
        // The offset is rebuilt from the (-40,-40) base each tick, so the jitter never
        // accumulates.
        offset = new Vector2(-40 ,-40) + new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
    }
}
