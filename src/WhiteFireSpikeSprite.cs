using Godot;

[Tool]
public partial class WhiteFireSpikeSprite : AdobeAnimateSpriteBase
{
}
