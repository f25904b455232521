using Godot;

/// <summary>
/// The coin counter shown in the corner: it holds the player's coins and shows itself for a few
/// seconds after every change.
/// </summary>
public partial class CoinBank : Control
{
    [Export] public Label numLabel;
    [Export] public double showTime = 3;

    private long _num;
    private Tween _hideTween;

    public long num
    {
        get => _num;
        set
        {
            _num = value;
            if (IsInstanceValid(numLabel)) numLabel.Text = value.ToString();
        }
    }

    public override void _Ready()
    {
        numLabel ??= GetNodeOrNull<Label>("%Num");
        num = _num;
        Visible = false;
    }

    public void AddNum(long add)
    {
        num += add;
        ShowCoinBank(Position, false);
    }

    public void UseCoin(long use) => AddNum(-use);

    /// <summary>
    /// Shows the bank at pos; with keep it stays until StartHide, otherwise it hides by itself.
    /// </summary>
    public void ShowCoinBank(Vector2 pos, bool keep)
    {
        _hideTween?.Kill();
        Position = pos;
        Modulate = Colors.White;
        Visible = true;
        if (!keep) StartHide(showTime);
    }

    public void StartHide(double delay = 0)
    {
        _hideTween?.Kill();
        _hideTween = CreateTween();
        if (delay > 0) _hideTween.TweenInterval(delay);
        _hideTween.TweenProperty(this, "modulate:a", 0.0, 0.3);
        _hideTween.TweenCallback(Callable.From(() => Visible = false));
    }
}
