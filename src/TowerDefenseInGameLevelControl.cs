using Godot;

/// <summary>
/// The battle's level UI: the top tip line and the award state.
/// </summary>
public partial class TowerDefenseInGameLevelControl : Control
{
    [Export] public TowerDefenseLevelConfig config;
    [Export] public Label tipsLabel;

    /// <summary>
    /// Set once the level's award has started to appear; no more summons happen after that.
    /// </summary>
    public bool awardCreate;

    private Tween _tipsTween;

    /// <summary>
    /// Shows text in the top tip line for duration seconds, then fades it out.
    /// </summary>
    public void TipsPlay(string text, double duration)
    {
        tipsLabel ??= GetNodeOrNull<Label>("%Tips");
        if (!IsInstanceValid(tipsLabel)) return;
        _tipsTween?.Kill();
        tipsLabel.Text = text;
        tipsLabel.Modulate = Colors.White;
        tipsLabel.Visible = true;
        _tipsTween = CreateTween();
        _tipsTween.TweenInterval(duration);
        _tipsTween.TweenProperty(tipsLabel, "modulate:a", 0.0, 0.5);
    }
}
