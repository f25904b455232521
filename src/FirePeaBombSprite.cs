using Godot;
using Godot.Collections;

public partial class FirePeaBombSprite : AdobeAnimateSpriteBase { }
