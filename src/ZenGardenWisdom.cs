/*
 * Runs an animated tree with drifting clouds, an invisible feed button, a speech bubble and a
 * height label, all created on first use. A per-frame phase timer alternates silent waits with
 * translated speech. Callers show a height with ShowHeight, then call Feed, which stores a
 * callback that fires when the food clip ends, then call Grow to play the next growth clip. After
 * a short pause, Grow's growth speech appears. While the control is hidden, processing is disabled
 * and the next ShowHeight reapplies its height even if unchanged.
 */
using Godot;
using System.Linq;

public partial class ZenGardenWisdom : Control
{
    /// <summary>
    /// Each cloud has a countdown in seconds in _cloudDelays at the same index; -1 marks a cloud
    /// that is currently playing.
    /// </summary>
    private readonly AdobeAnimateSprite?[] _clouds = new AdobeAnimateSprite?[6];
    private readonly double[] _cloudDelays = new double[6];
    private AdobeAnimateSprite[]? _layers;
    private int _height;
    private bool _resetOnShow = true;
    private TalkPhase _phase;
    private double _phaseRemaining;
    private bool _repeatAfterBabble;
    private bool _fertilizerSelected;
    private TextureRect? _bubble;
    private Label? _tip;
    private Label? _heightLabel;
    private Button? _feed;
    private AdobeAnimateSprite? _food;
    private System.Action? _feedingComplete;

    public event System.Action? FeedRequested;
    public bool IsGrowing => _phase is TalkPhase.Feeding or TalkPhase.Growing;

    private void CreateClouds()
    {
        for (int i = 0; i < _clouds.Length; i++)
        {
            // A per-iteration copy is needed because the lambda below would otherwise capture the
            // shared loop variable and see its final value.
            int cloudIndex = i;
            string animation = "Cloud" + (i + 1);
            var cloud = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/ZenGarden/WisdomClouds/WisdomClouds.tscn", animation, this, this, Vector2.Zero);
            _clouds[i] = cloud;
            cloud.Name = animation;
            cloud.ZIndex = 1;
            // Like the food and tree layers, the speed is set relative to the clip's own frame
            // rate, here making clouds crawl.
            cloud.timeScale = 0.2 / cloud.flashAnimeData.frameRate;
            cloud.OnAnimeCompleted += _ => PauseCloud(cloudIndex);
            // Hundredths of a second from -60.00 to 20.00. A negative value starts the cloud
            // partway through its clip: -3000 lands halfway between clip start X and end Y, capped
            // at Y-1. A positive value such as 1500 freezes the cloud and waits 15 seconds.
            int delay = System.Random.Shared.Next(-6000, 2001);
            _cloudDelays[i] = delay < 0 ? -1 : delay / 100.0;
            if (delay < 0)
            {
                Vector2I range = cloud.flashAnimeData.clips[animation].AsVector2I();
                cloud.frameIndex = System.Math.Min(range.Y - 1, range.X + (int)((range.Y - range.X) * (-delay / 6000f)));
            }
            else
            {
                cloud.SetFrozenPreview(true);
            }
        }
    }

    /// <summary>
    /// Runs when a cloud clip ends, freezing it and scheduling a restart 20 to 40 seconds later.
    /// </summary>
    private void PauseCloud(int index)
    {
        _clouds[index]!.SetFrozenPreview(true);
        _cloudDelays[index] = System.Random.Shared.Next(2000, 4001) / 100.0;
    }

    private void UpdateClouds(double delta)
    {
        for (int i = 0; i < _clouds.Length; i++)
        {
            // Playing clouds are skipped. Once a countdown reaches zero, the cloud is marked
            // playing and its clip restarts from frame 0.
            if (_cloudDelays[i] < 0) continue;
            _cloudDelays[i] -= delta;
            if (_cloudDelays[i] > 0) continue;
            _cloudDelays[i] = -1;
            _clouds[i]!.SetFrozenPreview(false);
            _clouds[i]!.SetAnimation("Cloud" + (i + 1), false, 0);
        }
    }

    /// <summary>
    /// Shows height 1 and creates the food effect at a fixed spot. It sets the reset flag so the
    /// next ShowHeight reapplies even at the same height.
    /// </summary>
    public void PreparePresentation()
    {
        ShowHeight(1);
        _food = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/ZenGarden/TreeFood/TreeFood.tscn", "Use", this, this, new Vector2(340f, 300f));
        _food!.ZIndex = 60;
        _food.timeScale = ZenGardenAnimation.ToolFrameRate / _food.flashAnimeData.frameRate;
        // The callback is read only when the clip ends, so ClearFeeding nulling it cancels a
        // pending completion.
        _food.OnAnimeCompleted += _ => _feedingComplete?.Invoke();
        ClearFeeding();
        _resetOnShow = true;
    }

    public override void _Ready()
    {
        // 隔离 SubViewport 可能因离场暂停而停止发出的过程事件。
        VisibilityChanged += RefreshVisibility;
        RefreshVisibility();
    }

    private void RefreshVisibility()
    {
        // Processing stops while hidden. Hiding also forces the next ShowHeight to redraw the
        // tree.
        ProcessMode = IsVisibleInTree() ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        if (!IsVisibleInTree())
            _resetOnShow = true;
    }

    public override void _Process(double delta)
    {
        // Nothing runs until EnsurePresentation has built the layers.
        if (!IsVisibleInTree() || _layers is null)
            return;
        UpdateClouds(delta);
        // Feeding freezes the phase timer until Grow or CancelFeeding changes the phase.
        if (_phase == TalkPhase.Feeding)
            return;

        _phaseRemaining -= delta;
        if (_phase == TalkPhase.Growing)
            RefreshHeightLabel();
        if (_phaseRemaining > 0) return;

        // Waiting leads to Babble for 4 s. Babble with a pending repeat leads to Repeat for 6 s.
        // Growing leads to Wisdom for 10 s. Every other expiry (plain Babble, Repeat, Wisdom)
        // returns to Waiting for 7 to 10 s.
        switch (_phase)
        {
            case TalkPhase.Waiting:
                // A repeat is only possible from height 5 up, with a one-in-three chance.
                _repeatAfterBabble = _height >= 5 && System.Random.Shared.Next(3) == 0;
                ShowSpeech(_repeatAfterBabble ? "ZEN_WISDOM_REPEAT_INTRO" : ZenGardenWisdomText.Idle(_height), TalkPhase.Babble, 4.0);
                break;
            case TalkPhase.Babble when _repeatAfterBabble:
                ShowSpeech(ZenGardenWisdomText.Repeat(_height), TalkPhase.Repeat, 6.0);
                break;
            case TalkPhase.Growing:
                ShowSpeech(ZenGardenWisdomText.Growth(_height), TalkPhase.Wisdom, 10.0);
                RefreshHeightLabel();
                break;
            default:
                WaitToSpeak(7, 10);
                break;
        }
    }

    private void EnsurePresentation()
    {
        // Built once; later calls return at once.
        if (_layers is not null) return;
        // Order matters: RefreshHighlight brightens index 1 and index 3.
        _layers =
        [
            CreateTreeLayer("TreeBackground", 0, "bg"),
            CreateTreeLayer("TreeAnimation", 2, "tree"),
            CreateTreeLayer("TreeGround", 3, "grass"),
            CreateTreeLayer("TreeRoots", 4, "overlay", "leaf", "bunch")
        ];
        CreateClouds();

        _feed = new Button { Name = "FeedTree", FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
        // Empty styleboxes leave the button as a pure hit area over the tree.
        foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
            _feed.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        _feed.Pressed += () => FeedRequested?.Invoke();
        _feed.MouseEntered += RefreshHighlight;
        _feed.MouseExited += RefreshHighlight;
        AddChild(_feed);

        _bubble = new TextureRect
        {
            Name = "TreeSpeechBubble",
            Texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/General/TalkBubble/TalkBubble.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Size = new Vector2(275, 150),
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 10
        };
        AddChild(_bubble);
        _tip = new Label
        {
            Position = new Vector2(25, 6),
            Size = new Vector2(233, 116),
            ClipText = true,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _tip.AddThemeColorOverride("font_color", Colors.Black);
        _tip.AddThemeConstantOverride("line_spacing", 0);
        _bubble.AddChild(_tip);

        _heightLabel = new Label
        {
            Name = "TreeHeightLabel",
            Position = new Vector2(265, 12),
            Size = new Vector2(270, 36),
            PivotOffset = new Vector2(135, 18),
            ClipText = true,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 10
        };
        _heightLabel.AddThemeFontSizeOverride("font_size", 24);
        _heightLabel.AddThemeColorOverride("font_color", Colors.White);
        _heightLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        _heightLabel.AddThemeConstantOverride("outline_size", 4);
        AddChild(_heightLabel);
    }

    /// <summary>
    /// Each layer is a separate instance of the same tree animation. SetFliter receives true for
    /// every animation node whose name starts with any given prefix, compared ordinally.
    /// </summary>
    private AdobeAnimateSprite CreateTreeLayer(string name, int order, params string[] prefixes)
    {
        var layer = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/ZenGarden/WisdomTree/WisdomTree.tscn", "Grow1", this, this, Vector2.Zero);
        layer.Name = name;
        layer.ZIndex = order;
        foreach (string node in layer.flashAnimeData.layerDictionary.Keys)
            layer.SetFliter(node, prefixes.Any(prefix => node.StartsWith(prefix, System.StringComparison.Ordinal)));
        return layer;
    }

    public void ShowHeight(int height)
    {
        EnsurePresentation();
        // Skips when the height is unchanged, unless the reset flag is set.
        if (_height == height && !_resetOnShow) return;
        _resetOnShow = false;
        _height = height;
        ClearFeeding();
        // Clamped to the 1..50 clips, so height 0 uses Grow1 and 60 uses Grow50.
        string animation = "Grow" + Mathf.Clamp(height, 1, 50);
        foreach (var layer in _layers!)
        {
            layer.SetAnimation(animation, false, 0);
            // The frame is set to the last frame of the clip range (Y-1) and frozen, so the
            // finished tree shows without the growth playing.
            layer.frameIndex = layer.flashAnimeData.clips[animation].AsVector2I().Y - 1;
            layer.SetFrozenPreview(true);
            layer.UpdateChild();
            layer.QueueRedraw();
        }
        WaitToSpeak(7, 15);
        RefreshLayout();
    }

    public void SetFertilizerSelected(bool selected)
    {
        _fertilizerSelected = selected;
        RefreshHighlight();
    }

    private void RefreshHighlight()
    {
        if (_layers is null || _feed is null) return;
        bool active = _fertilizerSelected && _feed.IsHovered();
        // Brightening only happens while fertilizer is selected and the button is hovered. The
        // tree gets 128/255 below height 18 and 48/255 from 18 up; the roots layer gets 32/255.
        ZenGardenAnimation.SetBrightness(_layers[1], active ? (_height < 18 ? 128 : 48) / 255f : 0);
        ZenGardenAnimation.SetBrightness(_layers[3], active ? 32 / 255f : 0);
    }

    /// <summary>
    /// Builds the presentation if needed. The complete callback runs when the food "Use" clip ends,
    /// unless ClearFeeding runs first.
    /// </summary>
    public void Feed(System.Action complete)
    {
        EnsurePresentation();
        _phase = TalkPhase.Feeding;
        _bubble!.Hide();
        _feedingComplete = complete;
        _food!.Name = "TreeFoodAnimation";
        _food.SetAnimation("Use", false, 0);
        _food.SetFrozenPreview(false);
        _food.Show();
    }

    /// <summary>
    /// Uses _layers without building them, so ShowHeight or Feed must have run first. It plays the
    /// clip for the new height at 24 frames per second, clamped to 1..51. Wisdom text follows after
    /// 0.5 s.
    /// </summary>
    public void Grow(int height)
    {
        ClearFeeding();
        _phase = TalkPhase.Growing;
        _phaseRemaining = 0.5;
        _height = height;
        _bubble!.Hide();
        foreach (var layer in _layers!)
        {
            layer.SetFrozenPreview(false);
            layer.timeScale = 24.0 / layer.flashAnimeData.frameRate;
            layer.SetAnimation("Grow" + Mathf.Clamp(height, 1, 51), false, 0);
        }
        RefreshLayout();
    }

    public void CancelFeeding()
    {
        ClearFeeding();
        WaitToSpeak(7, 10);
        RefreshHeightLabel();
    }

    private void ClearFeeding()
    {
        if (_food is null) return;
        _feedingComplete = null;
        _food.Hide();
        _food.SetFrozenPreview(true);
        _food.Name = "PreparedTreeFood";
    }

    private void RefreshLayout()
    {
        // Feed hit area by height band; for example, height 8 gives a 205×225 box at (290, 215).
        Rect2 bounds = _height switch
        {
            <= 1 => new(310, 175, 275, 175),
            < 7 => new(290, 255, 205, 195),
            < 12 => new(290, 215, 205, 225),
            _ => new(280, 155, 225, 305)
        };
        _feed!.Position = bounds.Position;
        _feed.Size = bounds.Size;
        _bubble!.Position = _height switch
        {
            < 7 => new Vector2(400, 152),
            < 12 => new Vector2(395, 60),
            _ => new Vector2(390, 52)
        };
        RefreshHeightLabel();
        RefreshHighlight();
    }

    public override void _Notification(int what)
    {
        // Translation changes can arrive before the label exists, hence the validity check.
        if (what != NotificationTranslationChanged || !GodotObject.IsInstanceValid(_heightLabel))
            return;
        RefreshHeightLabel();
        if (_bubble!.Visible)
            FitSpeechText();
    }

    private void RefreshHeightLabel()
    {
        // For the first 0.25 s of growth the old height shows. For example, _height 10 with 0.4 s
        // remaining shows 9.
        int height = _height - (_phase == TalkPhase.Growing && _phaseRemaining > 0.25 ? 1 : 0);
        string text = Tr("ZEN_WISDOM_HEIGHT").Replace("{Height}", height.ToString());
        if (_heightLabel!.Text != text)
        {
            var font = _heightLabel.GetThemeFont("font");
            int fontSize = 24;
            // Shrinks from 24 until the text fits the label width minus 6, stopping at size 1.
            while (fontSize > 1 && font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize).X > _heightLabel.Size.X - 6)
                fontSize--;
            _heightLabel.AddThemeFontSizeOverride("font_size", fontSize);
            _heightLabel.Text = text;
        }
        // The label is shown only from height 50 up.
        _heightLabel.Visible = height >= 50;

        // Progress runs from 0 to 1 over the last 0.3 s of growth, so the scale peaks at 1.2 when
        // 0.15 s remain. Once progress is clamped at 1, the scale falls back to 1.
        float progress = Mathf.Clamp((0.3f - (float)_phaseRemaining) / 0.3f, 0, 1);
        float scale = _phase == TalkPhase.Growing
            ? 1 + 0.2f * (1 - Mathf.Abs(2 * progress - 1))
            : 1;
        _heightLabel.Scale = Vector2.One * scale;
    }

    private void ShowSpeech(string text, TalkPhase phase, double seconds)
    {
        _phase = phase;
        _phaseRemaining = seconds;
        // The text holds a translation key. FitSpeechText measures its translated form.
        _tip!.Text = text;
        FitSpeechText();
        _bubble!.Show();
    }

    private void FitSpeechText()
    {
        string text = Tr(_tip!.Text);
        var font = _tip.GetThemeFont("font");
        // These flags track the label's WordSmart wrapping so the measurement matches what is
        // drawn.
        TextServer.LineBreakFlag breakFlags = TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Adaptive | _tip.AutowrapTrimFlags;
        int fontSize = 18;
        // Shrinks from 18 until the wrapped height fits the label height minus 2, down to size 1.
        while (fontSize > 1 && font.GetMultilineStringSize(
            text,
            HorizontalAlignment.Left,
            _tip.Size.X,
            fontSize,
            -1,
            breakFlags,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y > _tip.Size.Y - 2)
            fontSize--;
        _tip.AddThemeFontSizeOverride("font_size", fontSize);
    }

    private void WaitToSpeak(int minimum, int maximum)
    {
        _phase = TalkPhase.Waiting;
        // Drawn in hundredths with both ends inclusive; for example, (7, 10) gives 7.00 to 10.00
        // seconds.
        _phaseRemaining = System.Random.Shared.Next(minimum * 100, maximum * 100 + 1) / 100.0;
        _bubble!.Hide();
    }

    private enum TalkPhase
    {
        Waiting,
        Babble,
        Repeat,
        Wisdom,
        Feeding,
        Growing
    }
}
