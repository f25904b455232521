/*
 * Sprite with no behaviour of its own; its batch physics update only defers to the base class.
 */
using Godot;

[Tool]
[GlobalClass, ScriptPath("res://Asset/Anime/Character/Plant/Special/PresentBoxGreen/PresentBoxGreenSprite.cs")]
public partial class PresentBoxGreenSprite : AdobeAnimateSpriteBase
{
    public override void BatchPhysicsUpdate(double delta)
    {
        base.BatchPhysicsUpdate(delta);
    }
}
