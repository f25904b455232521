using Godot;

public partial class WhiteFirePeaSprite : AdobeAnimateSpriteBase { }
