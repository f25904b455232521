using Godot;

[Tool]
public partial class FirePeaSprite : AdobeAnimateSpriteBase { }
