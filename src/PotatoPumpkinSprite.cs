/*
 * Runs base setup, then outside the editor finds the Back sprite node and registers it as a
 * playback follower.
 */
using Godot;

/// <summary>
/// Potato pumpkin sprite.
/// </summary>
[Tool]
public partial class PotatoPumpkinSprite : AdobeAnimateSpriteBase
{
    public AdobeAnimateSpriteBase back;

    /// <summary>
    /// Initialize.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();

        if (Engine.IsEditorHint())
            return;

        back = GetNode<AdobeAnimateSpriteBase>("%Back");
        RegisterPlaybackFollower(back, true);
    }
}
