using Godot;

public partial class IceFirePeaSprite : AdobeAnimateSpriteBase { }
