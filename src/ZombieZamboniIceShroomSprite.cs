/*
 * Shakes the sprite while shake is set: each batched physics step reapplies a randomly nudged
 * upward offset, then syncs the head child's state if it is valid and ready.
 */
using Godot;

[Tool]
[GlobalClass]
public partial class ZombieZamboniIceShroomSprite : AdobeAnimateSpriteBase
{
    private AdobeAnimateSpriteBase _head;
    public bool shake;

    protected override bool RequiresDisplayFrameBatchPhysicsUpdate => shake;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        // Looked up only at runtime, so _head stays null in the editor, which the validity check
        // below tolerates.
        _head = GetNode<AdobeAnimateSpriteBase>("%Head");
    }

    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
        if (!CanRun() || !shake) return;
        offset = new Vector2(0, -100) + new Vector2(GD.RandRange(-1, 1), GD.RandRange(-1, 1));
        if (!GodotObject.IsInstanceValid(_head)) return;
        if (_head.IsRuntimeReadyCached)
            SyncRuntimeChildState(_head);
    }
}
