using Godot;

public partial class FireStarSprite : AdobeAnimateSpriteBase
{

}
