using Godot;

[Tool]
public partial class BYWZSprite : AdobeAnimateSpriteBase
{
    
}
