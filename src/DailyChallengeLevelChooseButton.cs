/*
 * Shows a marker icon on the button while it is toggled on, and clears the icon when it is toggled
 * off.
 */
using Godot;

public partial class DailyChallengeLevelChooseButton : Control
{
    private static Texture2D _dailyChallengeTodayMarker;

    /// <summary>
    /// Loaded on first access, then cached in a static field that every instance shares.
    /// </summary>
    private static Texture2D DAILY_CHALLENGE_TODAY_MARKER 
        => _dailyChallengeTodayMarker ??= GD.Load<Texture2D>("uid://cq333hjurbav3");
    
    
    public Button button;
    public TextureRect finishTexture;

    public override void _Ready()
    {
        button = GetNode<Button>("%Button");
        finishTexture = GetNode<TextureRect>("%FinishTexture");
        
        button.Toggled += Toggled;
    }

    public void Toggled(bool toggledOn)
    {
        if(toggledOn)
            button.Icon = DAILY_CHALLENGE_TODAY_MARKER;
        else
        {
            button.Icon = null;
        }
    }
}
