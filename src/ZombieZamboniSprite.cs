// Stand-in: playback and the damaged shake only (the atlas renderer is not part of this tree).
using Godot;

[Tool]
[GlobalClass]
public partial class ZombieZamboniSprite : AdobeAnimateSpriteBase
{
    // A badly damaged zamboni shakes.
    public bool shake;
    private Vector2 _restOffset;

    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => shake;

    public override void _Ready()
    {
        base._Ready();
        _restOffset = offset;
    }

    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun() || !shake) return;
        // Jitters within one unit of the rest offset per axis.
        offset = _restOffset + new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
    }
}
