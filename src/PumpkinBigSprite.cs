using Godot;

/// <summary>
/// Big pumpkin sprite: its back layer draws behind the plant it covers.
/// </summary>
[Tool]
public partial class PumpkinBigSprite : AdobeAnimateSpriteBase
{
    public AdobeAnimateSpriteBase back;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
            return;
        back = GetNode<AdobeAnimateSpriteBase>("%Back");
        // The back layer follows this sprite's playback.
        RegisterPlaybackFollower(back, true);
    }
}
