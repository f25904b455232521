using Godot;

public partial class FireZombiePeaSprite : AdobeAnimateSpriteBase { }
