using Godot;

[Tool, GlobalClass]
public partial class FireStarBigSprite : AdobeAnimateSpriteBase
{

}
