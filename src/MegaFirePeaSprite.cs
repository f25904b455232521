using Godot;

public partial class MegaFirePeaSprite : AdobeAnimateSpriteBase { }
