using Godot;

[Tool]
public partial class GarlicFirePeaSprite : AdobeAnimateSpriteBase { }
