using Godot;

public partial class HypnoPuffSprite : AdobeAnimateSpriteBase
{

}
