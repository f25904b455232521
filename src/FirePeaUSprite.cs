using Godot;
using Godot.Collections;

public partial class FirePeaUSprite : AdobeAnimateSpriteBase { }
