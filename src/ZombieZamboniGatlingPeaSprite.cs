/*
 * While shake is set, each batched physics step jitters the sprite around a fixed upward offset
 * and then resyncs the head child once it reports ready.
 */
using Godot;

[Tool]
[GlobalClass]
public partial class ZombieZamboniGatlingPeaSprite : AdobeAnimateSpriteBase
{
    private AdobeAnimateSpriteBase _head;
    public bool shake;

    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => shake;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        _head = GetNode<AdobeAnimateSpriteBase>("%Head");
    }

    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun() || !shake) return;
        // Each axis adds an integer from -1 to 1, so the offset stays within one unit of (0,
        // -100), for example (1, -101).
        offset = new Vector2(0, -100) + new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
        if (!GodotObject.IsInstanceValid(_head)) return;
        if (_head.IsRuntimeReadyCached)
            SyncRuntimeChildState(_head);
    }
}
