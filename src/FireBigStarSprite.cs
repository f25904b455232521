using Godot;

public partial class FireBigStarSprite : AdobeAnimateSpriteBase
{

}
