using Godot;

public partial class FeverStarSprite : AdobeAnimateSpriteBase
{
}
