using Godot;
using Godot.Collections;

public partial class FirePeaSSprite : AdobeAnimateSpriteBase { }
