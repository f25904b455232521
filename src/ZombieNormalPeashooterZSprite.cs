// Stand-in: the head is a separate sprite that the zombie drives (the atlas renderer is not part of this tree).
using Godot;

[Tool]
[GlobalClass]
public partial class ZombieNormalPeashooterZSprite : AdobeAnimateSpriteBase
{
    public AdobeAnimateSpriteBase head;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        head = GetNode<AdobeAnimateSpriteBase>("%Head");
    }
}
