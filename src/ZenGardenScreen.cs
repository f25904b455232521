/*
 * Runs the Zen Garden screen. It builds an 800×600 canvas scaled into the window, waits for
 * resources and a ZenGardenSession, then sends tool picks, slot clicks, coin pickups, garden
 * switching, the shop and leaving through that session. A care action is staged in _pendingCare
 * and committed by CompleteCare when its tool animation ends. Watering instead uses a pool of can
 * animations, each committing its own targets when it finishes. Switching garden, opening the shop
 * and leaving first flush staged care and watering. Most handlers wait on Session.PendingSave and
 * then recheck tool, garden and screen state. Each frame also drives the greenhouse snail, which
 * wanders, chases coins and sleeps.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PlantsVsZombies.Gameplay.Economy;

public partial class ZenGardenScreen : Control
{
    /// <summary>
    /// Installed as the default font of the screen's Theme in _Ready, at size 16.
    /// </summary>
    [Export] public Godot.Font InterfaceFont { get; set; }
    [Export] public Godot.Collections.Array<Godot.Resource> Dependencies { get; set; } = new Godot.Collections.Array<Godot.Resource>();
    /// <summary>
    /// Null until the asynchronous creation in _Ready finishes; IsReady guards the handlers that
    /// dereference it.
    /// </summary>
    public ZenGardenSession Session { get; private set; }
    public ZenGardenBoard Board { get; private set; }
    public ZenGardenTool Tool { get; private set; }
    /// <summary>
    /// Id of the plant picked up with the Move glove, or empty when none is held; every SelectTool
    /// call resets it.
    /// </summary>
    public string HeldPlant { get; private set; } = "";
    /// <summary>
    /// Set only after the session, snail, watering cans, care effects and dialogs are prepared. If
    /// _Ready throws, it stays false and the screen ignores input.
    /// </summary>
    public bool IsReady { get; private set; }
    /// <summary>
    /// True while care is staged or committing, or while any watering can still holds targets.
    /// Ticks, other care clicks and garden switches wait on it.
    /// </summary>
    public bool IsCaring => IsUsingOtherTool || _wateringTargets.Count > 0;
    /// <summary>
    /// A staged care transaction not yet started, or a commit still running.
    /// </summary>
    private bool IsUsingOtherTool => _pendingCare != null || (_careCompletion is { IsCompleted: false });
    /// <summary>
    /// Keyed by tool. Each icon sits inside its tray mount, and RefreshTools reads that parent to
    /// lay trays out.
    /// </summary>
    private readonly Dictionary<ZenGardenTool, TextureRect> _toolIcons = [];
    private readonly Dictionary<ZenGardenTool, Label> _toolCounts = [];
    /// <summary>
    /// Texture cache keyed by file name, so the plain and gold watering cans are cached separately.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _toolTextures = [];
    private Control _canvas;
    private Control _barrowPreview;
    /// <summary>
    /// Id of the plant currently drawn in the wheelbarrow preview. RefreshWheelbarrow rebuilds the
    /// preview only when the carried id differs.
    /// </summary>
    private string _barrowId = "";
    private TextureRect _cursor;
    /// <summary>
    /// Pointer in canvas-local coordinates (see _Input), so it matches the 800×600 layout whatever
    /// the canvas scale.
    /// </summary>
    private Vector2 _pointer;
    private bool _shopOpen;
    /// <summary>
    /// Guards NextGarden, Leave and OpenShop against re-entry, and blocks input, ticks and slot
    /// clicks while one of them is awaiting.
    /// </summary>
    private bool _transitioning;
    private DialogBoxChoose _sellDialog;
    private string _sellId = "";
    private Button _snailButton;
    private AdobeAnimateSprite _snail;
    private ZenGardenWisdom _wisdom;
    private Godot.TextureButton _shopButton;
    /// <summary>
    /// Seconds accumulated since the last garden tick; _Process runs TickGarden once it reaches 1.
    /// </summary>
    private double _tick;
    /// <summary>
    /// Set once leaving starts, after which _Process stops and the reticle stays hidden.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// One reusable animation per effect tool (fertilizer, spray, music), created at rest in
    /// PrepareCareEffects.
    /// </summary>
    private readonly Dictionary<ZenGardenTool, AdobeAnimateSprite> _careEffects = [];
    /// <summary>
    /// The staged transaction each playing effect was started for. A finishing effect completes
    /// care only if that transaction is still the pending one.
    /// </summary>
    private readonly Dictionary<ZenGardenTool, Func<Task<bool>>> _effectCare = [];
    private Func<Task<bool>> _pendingCare;
    /// <summary>
    /// Task of the care commit in progress. CompleteCare returns it to later callers so the commit
    /// runs once.
    /// </summary>
    private Task<bool> _careCompletion;
    /// <summary>
    /// Cycle order NextGarden walks through, wrapping from the wisdom tree back to the greenhouse.
    /// </summary>
    private static readonly ZenGardenKind[] GardenOrder = [ZenGardenKind.Greenhouse, ZenGardenKind.Mushroom, ZenGardenKind.Aquarium, ZenGardenKind.WisdomTree];
    private TextureRect _chocolateEffect;
    private Godot.Tween _chocolateTween;
    private TextureRect _gardenBackground;
    private ShaderMaterial _gardenBackgroundMaterial;

    /// <summary>
    /// Y of the snail's sleeping line. A sleeping snail is placed there on load, and a returning
    /// snail is clamped so it never goes below it.
    /// </summary>
    private const float SnailSleepY = 461;
    /// <summary>
    /// Logical snail state: "Sleep", "Out", "Crawl", "Turn" or "In". It can differ from the
    /// sprite's playing clip, because a hypnotized crawl shows "Idle".
    /// </summary>
    private string _snailClip = "";
    private bool _snailFacingRight;
    /// <summary>
    /// Facing the snail takes when the current "Turn" clip completes.
    /// </summary>
    private bool _snailTurnsRight;
    private Vector2 _snailGoal;
    /// <summary>
    /// Seconds until the snail picks a new goal; PickSnailGoal resets it to 1.
    /// </summary>
    private float _snailRetarget;
    /// <summary>
    /// True while a snail that should be asleep heads back to the sleeping line.
    /// </summary>
    private bool _snailReturning;
    private AdobeAnimateSprite _snailSleep;
    /// <summary>
    /// Last applied highlight, so brightness is only changed when hover state flips.
    /// </summary>
    private bool _snailHighlighted;
    /// <summary>
    /// One weight per greenhouse slot, reused by PickSnailGoal for its weighted random choice.
    /// </summary>
    private readonly int[] _snailWeights = new int[32];
    internal Vector2 SnailGoal => _snailGoal;
    /// <summary>
    /// The snail's logical point is offset (6, 10) from the button's top-left; the setter moves the
    /// whole button, and the sprite with it.
    /// </summary>
    internal Vector2 SnailPosition
    {
        get => _snailButton.Position + new Vector2(6, 10);
        private set => _snailButton.Position = value - new Vector2(6, 10);
    }
    /// <summary>
    /// With no tool, the snail is clickable only while asleep and not due to be awake, and a click
    /// wakes it. With chocolate, it needs stock and no chocolate effect still running. In both
    /// cases it must be in the greenhouse and owned.
    /// </summary>
    private bool CanClickSnail => IsReady && Session.State.HasSnail && Session.State.CurrentGarden == ZenGardenKind.Greenhouse
        && (Tool == ZenGardenTool.None ? _snailClip == "Sleep" && !SnailShouldBeAwake
            : Tool == ZenGardenTool.Chocolate && Session.State.Chocolate > 0 && Session.State.SnailChocolateUntil <= Session.Now);
    /// <summary>
    /// Awake while either the normal wake timer or the chocolate timer lies after Session.Now.
    /// </summary>
    private bool SnailShouldBeAwake => Session.State.SnailAwakeUntil > Session.Now || Session.State.SnailChocolateUntil > Session.Now;
    /// <summary>
    /// Pool of watering can animations; entry 0 is created in PrepareWateringCan and more are added
    /// on demand.
    /// </summary>
    private readonly List<Watering> _wateringCans = [];
    /// <summary>
    /// Ids of plants whose watering is playing or committing, so overlapping clicks cannot water
    /// one plant twice.
    /// </summary>
    private readonly HashSet<string> _wateringTargets = [];
    private TextureRect _wateringReticle;

    /// <summary>
    /// The layout is built synchronously so the nodes exist at once; everything else waits for
    /// gameplay resources and the session. Handlers are subscribed only after Board.Initialize.
    /// IsReady is set after all preparation, so the CancelTool and Refresh calls that follow pass
    /// their guards.
    /// </summary>
    public override async void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = new Theme { DefaultFont = InterfaceFont, DefaultFontSize = 16 };
        BuildLayout();
        try
        {
            await ResourceManager.Instance.EnsureFullGameplayResourcesReadyAsync();
            // The screen may have been freed or left while resources loaded; stopping here avoids
            // touching a detached node.
            if (!IsInsideTree()) return;
            ResourceManager.Instance.GardenPresentation = true;
            ZenGardenWarmup.Prepare();
            Session = await ZenGardenSession.CreateAsync();
            Board.Initialize(Session);
            Board.SlotPressed += ClickSlot;
            Board.GuiInput += WaterOnOpenGround;
            Board.CoinPressed += Collect;
            // The snail sprite is a child of the transparent button, so moving the button through
            // SnailPosition moves the sprite.
            _snail = GD.Load<PackedScene>("res://Asset/Anime/Npc/Stinky/Stinky.tscn").Instantiate<AdobeAnimateSprite>();
            _snailButton.AddChild(_snail);
            _snail.Position = new Vector2(43, 37);
            _snail.Scale = Vector2.One * .8f;
            _snail.OnAnimeCompleted += SnailAnimationCompleted;
            _snailButton.MouseEntered += RefreshSnailInteraction;
            _snailButton.MouseExited += RefreshSnailInteraction;
            ZenGardenAnimation.Prepare(_snail, _canvas);
            InitializeSnailPosition();
            PrepareWateringCan();
            PrepareCareEffects();
            _wisdom.PreparePresentation();
            ((Shop)DialogManager.Instance.PrepareDialog("Shop")).PrepareGarden(Session, Board.PreparePurchasedPlant);
            DialogManager.Instance.PrepareDialog("ShopSale");
            DialogManager.Instance.PrepareDialog("ShopCantSale");
            DialogManager.Instance.PrepareDialog("DialogBoxChoose");
            IsReady = true;
            AudioManager.Instance.AudioPlay("ZenGarden", AudioManagerEnum.TYPE.MUSIC);
            // Resets cursor, held plant and toolbar to the bare-hand state, then draws everything
            // from session state.
            CancelTool();
            Refresh();
        }
        catch (Exception exception)
        {
            BroadCastManager.Instance.BroadCastFloatCreate("花园无法打开：" + exception.Message, Colors.Red);
            GD.PushError(exception.ToString());
        }
    }

    /// <summary>
    /// The whole update pauses while not ready, leaving, in the shop or mid-transition.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!IsReady || _leaving || _shopOpen || _transitioning) return;
        long perf = TowerDefensePerfProfiler.Begin();
        // The 70×70 cursor icon is shifted by half its size so it is centered on the pointer.
        _cursor.Position = _pointer - new Vector2(35, 35);
        _cursor.Visible = Tool != ZenGardenTool.None;
        RefreshWateringReticle();
        // With the gold can, the board highlights every plant the area would water at the current
        // pointer, skipping ones already being watered.
        if (Tool == ZenGardenTool.Water && Session.State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan))
            Board.HighlightWaterArea(_pointer, _wateringTargets);
        UpdateSnail((float)delta);
        _tick += delta;
        // _tick is reset to 0 rather than reduced by 1, so leftover fractions are dropped.
        // TickGarden is not awaited and returns early when the session is busy.
        if (_tick >= 1)
        {
            _tick = 0;
            _ = TickGarden();
        }
        TowerDefensePerfProfiler.End("zenGarden.process", perf, 0);
    }

    /// <summary>
    /// Ignored while a sell dialog exists, the shop is open or a transition runs, so those keep
    /// their own input.
    /// </summary>
    public override void _Input(InputEvent inputEvent)
    {
        if (!IsReady || IsInstanceValid(_sellDialog) || _shopOpen || _transitioning) return;
        // The mouse position is mapped through the inverse of the canvas transform to get
        // canvas-local coordinates.
        if (inputEvent is InputEventMouse mouse) _pointer = _canvas.GetGlobalTransformWithCanvas().AffineInverse() * mouse.Position;
        // In the aquarium with no tool, a right mouse press over the board itself or over an empty
        // slot plays a glass tap. IndexOf gives -1 for any control that is not a slot button.
        if ((inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }
            || inputEvent is InputEventKey { Keycode: Key.Escape, Pressed: true, Echo: false })
            && Tool == ZenGardenTool.None && Session.State.CurrentGarden == ZenGardenKind.Aquarium && inputEvent is InputEventMouseButton)
        {
            Control control = GetViewport().GuiGetHoveredControl();
            int slot = Board.Slots.IndexOf(control as Button);
            if (control == Board || (slot >= 0 && !Session.State.Plants.Exists(plant => plant.Garden == ZenGardenKind.Aquarium && plant.Slot == slot)))
                AudioManager.Instance.AudioPlay("GardenTapGlass");
        }
        // A right-click or a fresh Escape press always drops the current tool and consumes the
        // event.
        if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }
            || inputEvent is InputEventKey { Keycode: Key.Escape, Pressed: true, Echo: false })
        {
            CancelTool();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Tools the state does not allow are ignored. ToolStock returns null for unlimited tools, so
    /// only an explicit 0 blocks selection with the empty sound.
    /// </summary>
    public void SelectTool(ZenGardenTool tool)
    {
        if (!IsReady || !Session.State.CanUseTool(tool)) return;
        int? amount = Session.State.ToolStock(tool);
        if (amount == 0) { AudioManager.Instance.AudioPlay("GardenEmpty"); return; }
        // Only these tools play the pickup sound; the consumable care tools are picked silently.
        if (tool is ZenGardenTool.Water or ZenGardenTool.Music or ZenGardenTool.Move or ZenGardenTool.Sell or ZenGardenTool.Wheelbarrow) AudioManager.Instance.AudioPlay("GardenToolPick");
        Tool = tool;
        HeldPlant = "";
        _cursor.Texture = ToolTexture(tool);
        _cursor.Visible = tool != ZenGardenTool.None;
        Board.Highlight("");
        RefreshTools();
        RefreshWateringReticle();
    }

    /// <summary>
    /// Goes through SelectTool, so it also clears HeldPlant and the highlight and redraws the
    /// toolbar and reticle.
    /// </summary>
    public void CancelTool() => SelectTool(ZenGardenTool.None);

    /// <summary>
    /// With the gold can, releasing the left button on open ground waters there too. Slot -1 is
    /// passed because area watering targets plants by pointer position, not by slot.
    /// </summary>
    private void WaterOnOpenGround(InputEvent input)
    {
        if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false }
            && Tool == ZenGardenTool.Water
            && Session.State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan))
            ClickSlot(-1);
    }

    /// <summary>
    /// Async void slot handler. Watering is handled straight away because each can commits on its
    /// own. Other tools wait for pending saves, then recheck that tool, garden and screen are
    /// unchanged, since the player can act while the save runs.
    /// </summary>
    private async void ClickSlot(int slot)
    {
        if (!IsReady || _shopOpen || _transitioning || IsInstanceValid(_sellDialog) || IsUsingOtherTool) return;
        if (Tool == ZenGardenTool.Water)
        {
            PlayWatering(slot, _pointer);
            return;
        }
        if (IsCaring) return;
        ZenGardenTool requestedTool = Tool;
        ZenGardenKind requestedGarden = Session.State.CurrentGarden;
        while (Session.IsSaving) await Session.PendingSave;
        if (!IsInstanceValid(this) || !IsInsideTree() || Tool != requestedTool
            || Session.State.CurrentGarden != requestedGarden || _shopOpen || _transitioning || IsCaring) return;
        // The plant in the clicked slot of the current garden; null for an empty slot or for slot
        // -1.
        ZenGardenPlant plant = Session.State.Plants.FirstOrDefault(entry =>
            entry.Garden == Session.State.CurrentGarden && entry.Slot == slot);
        // While carrying a plant, the wheelbarrow drops it into the slot; otherwise it picks up
        // the slot's plant. A pickup uses the default (random) placement sound. A drop uses the
        // sound of the garden it lands in, for example "PlantWater" in the aquarium.
        if (Tool == ZenGardenTool.Wheelbarrow)
        {
            ZenGardenPlant carried = Session.State.Plants.FirstOrDefault(entry => entry.Garden == ZenGardenKind.Wheelbarrow);
            bool moved = carried != null ? await Session.Move(carried.Id, slot)
                : plant != null && await Session.PutInWheelbarrow(plant.Id);
            // Timing starts after the awaited save, so the profiler measures only the screen
            // update.
            long movePerf = TowerDefensePerfProfiler.Begin();
            if (moved)
            {
                AudioManager.Instance.AudioPlay(PlacementSound(carried == null ? ZenGardenKind.Wheelbarrow : requestedGarden));
                CancelTool();
                Board.Rebuild();
            }
            Refresh();
            TowerDefensePerfProfiler.End("zenGarden.move.wheelbarrow", movePerf, 0);
            return;
        }
        if (Tool == ZenGardenTool.Move)
        {
            // The first glove click holds the clicked plant and highlights it; a click on an empty
            // slot while nothing is held does nothing.
            if (string.IsNullOrEmpty(HeldPlant))
            {
                if (plant != null) { AudioManager.Instance.AudioPlay("GardenTap"); HeldPlant = plant.Id; Board.Highlight(HeldPlant); }
                return;
            }
            // A failed move keeps HeldPlant, so the player can try another slot with the same
            // plant.
            bool moved = await Session.Move(HeldPlant, slot);
            long movePerf = TowerDefensePerfProfiler.Begin();
            if (moved) { AudioManager.Instance.AudioPlay(PlacementSound(requestedGarden)); CancelTool(); Board.Rebuild(); }
            Refresh();
            TowerDefensePerfProfiler.End("zenGarden.move.glove", movePerf, 0);
            return;
        }
        if (plant == null || Tool is ZenGardenTool.None) return;
        // Selling asks for confirmation. The dialog shows the sell price from
        // ZenGardenState.SellPrice, and an age-0 plant is named generically instead of by its
        // catalog entry.
        if (Tool == ZenGardenTool.Sell)
        {
            _sellId = plant.Id;
            _sellDialog = (DialogBoxChoose)DialogManager.Instance.DialogCreate("DialogBoxChoose");
            _sellDialog.text = $"出售 {(plant.Age == 0 ? "随机幼苗" : Tr(Session.Catalog[plant.Packet].name))}？\n" +
                $"获得 {ZenGardenState.SellPrice(plant)} 金币，地上的金币仍需单独收取。";
            // The confirm handler reads _sellId, which was set from the clicked plant just above.
            var confirm = new DialogBoxChoose.ChooseTrueEventHandler(async () =>
            {
                bool saved = await Session.Sell(_sellId);
                long sellPerf = TowerDefensePerfProfiler.Begin();
                if (saved)
                {
                    AudioManager.Instance.AudioPlay("GardenPlant2");
                    Board.Rebuild();
                }
                Refresh();
                TowerDefensePerfProfiler.End("zenGarden.sell.complete", sellPerf, 0);
            });
            DialogBoxChoose dialog = _sellDialog;
            // The handler is attached only while this dialog is open and detached after it closes,
            // whichever button closed it.
            dialog.OnChooseTrue += confirm;
            await dialog.WaitForClose();
            dialog.OnChooseTrue -= confirm;
            // Clearing _sellDialog lets input, slot clicks and the reticle work again.
            _sellDialog = null;
            CancelTool();
            return;
        }
        // Only care tools reach this point. The tool is captured and the cursor is emptied at
        // once, and the current age is kept to detect growth after the save.
        ZenGardenTool used = Tool;
        int age = plant.Age;
        CancelTool();
        if (Session.State.CanUseTool(used) && Session.State.CanCare(plant, used, Session.Now))
        {
            // The care is staged, not run: the tool animation or chocolate tween calls
            // CompleteCare when it ends. After a successful save, a changed age plays the growth
            // animation; fertilizer or spray without growth plays the prize sound instead.
            _pendingCare = async () =>
            {
                if (!await Session.Care(plant.Id, used)) return false;
                if (Session.State.Plants.Single(entry => entry.Id == plant.Id).Age != age)
                {
                    AudioManager.Instance.AudioPlay(age == 0 ? "LoadingBarFlower" : "Grow");
                    await Board.GrowPlant(plant.Id, age);
                }
                else if (used is ZenGardenTool.Fertilizer or ZenGardenTool.Spray)
                    AudioManager.Instance.AudioPlay("Prize");
                return true;
            };
            PlayCareSound(used);
            PlayToolEffect(used, slot);
        }
    }

    /// <summary>
    /// Greenhouse and aquarium have fixed sounds; any other garden, including the wheelbarrow,
    /// picks one of two at random.
    /// </summary>
    private static string PlacementSound(ZenGardenKind garden) => garden switch
    {
        ZenGardenKind.Greenhouse => "GardenCeramic",
        ZenGardenKind.Aquarium => "PlantWater",
        _ => Random.Shared.Next(2) == 0 ? "Plant" : "GardenPlant2"
    };

    /// <summary>
    /// Called both by board coin clicks and by the snail touching a coin.
    /// </summary>
    private async void Collect(string id)
    {
        while (Session.IsSaving) await Session.PendingSave;
        // Read before collecting, because the sound depends on it. An unknown id gives 0, and a
        // value of 1000 plays the diamond sound.
        int value = Session.State.Drops.FirstOrDefault(coin => coin.Id == id)?.Value ?? 0;
        bool collected = await Session.Collect(id);
        long collectPerf = TowerDefensePerfProfiler.Begin();
        if (collected)
        {
            Board.PlayCoinCollection(id);
            AudioManager.Instance.AudioPlay(value == 1000 ? "Diamond" : "CoinPick");
        }
        Refresh();
        TowerDefensePerfProfiler.End("zenGarden.collect.complete", collectPerf, 0);
    }

    /// <summary>
    /// Runs once at a time behind _transitioning, which the finally block always releases. Staged
    /// care is committed first, and the switch is abandoned if that commit fails.
    /// </summary>
    private async void NextGarden()
    {
        if (_transitioning) return;
        _transitioning = true;
        try
        {
        if (!IsReady || !await CompleteCare()) return;
        if (Tool != ZenGardenTool.None || HeldPlant.Length != 0) CancelTool();
        ZenGardenKind target = Session.State.CurrentGarden;
        // Takes the first unlocked garden after the current one, wrapping around. Example: in the
        // greenhouse with only the aquarium unlocked, step 1 skips the locked mushroom garden and
        // step 2 picks the aquarium. If nothing else is unlocked, step 4 lands on the current
        // garden.
        for (int step = 1; step <= GardenOrder.Length; step++)
        {
            var candidate = GardenOrder[(System.Array.IndexOf(GardenOrder, Session.State.CurrentGarden) + step) % GardenOrder.Length];
            if (!Session.State.IsGardenUnlocked(candidate)) continue;
            target = candidate;
            break;
        }
        if (await Session.SwitchGarden(target))
        {
            long gardenPerf = TowerDefensePerfProfiler.Begin();
            // Care animations belong to slots of the garden being left, so they are stopped before
            // the board is rebuilt.
            ClearCareEffects();
            Board.Rebuild();
            Refresh();
            TowerDefensePerfProfiler.End("zenGarden.navigation.switch", gardenPerf, 0);
        }
        }
        finally { _transitioning = false; }
    }

    /// <summary>
    /// Redraws everything from session state; a no-op until the screen is ready.
    /// </summary>
    private void Refresh()
    {
        if (!IsReady) return;
        long perf = TowerDefensePerfProfiler.Begin();
        // Converts the canvas point (8, 557) to screen position. Example: scale 1.5 at canvas
        // position (240, 0) gives (252, 835.5).
        if (!_shopOpen) TowerDefenseManager.Instance.coinBank.ShowCoinBank(_canvas.Position + new Vector2(8, 557) * _canvas.Scale, true);
        _shopButton.Visible = GlobalFeatureManager.Instance.IsUnlocked("Shop");
        RefreshTools();
        RefreshSnail();
        _wisdom.Visible = Session.State.CurrentGarden == ZenGardenKind.WisdomTree;
        if (_wisdom.Visible)
        {
            _wisdom.ShowHeight(Session.State.TreeHeight);
            _wisdom.SetFertilizerSelected(Tool == ZenGardenTool.TreeFood);
        }
        // The next-garden button is shown only when more than one garden is unlocked.
        _canvas.GetNode<Godot.TextureButton>("NextGarden").Visible = System.Enum.GetValues<ZenGardenKind>().Count(Session.State.IsGardenUnlocked) > 1;
        Board.Refresh();
        TowerDefensePerfProfiler.End("zenGarden.screen.refresh", perf, 0);
    }

    /// <summary>
    /// Lays visible tool trays out left to right from x = 0, so hidden tools leave no gaps. The
    /// selected tool's tray icon is hidden because the cursor carries it.
    /// </summary>
    private void RefreshTools()
    {
        float x = 0;
        foreach (var pair in _toolIcons)
        {
            Control container = (Control)pair.Value.GetParent();
            container.Visible = Session.State.CanUseTool(pair.Key);
            if (container.Visible) { container.Position = new Vector2(x, 0); x += container.Size.X; }
            pair.Value.Texture = ToolTexture(pair.Key);
            pair.Value.Visible = Tool != pair.Key;
            Label count = _toolCounts[pair.Key];
            int? amount = Session.State.ToolStock(pair.Key);
            string text = amount == null ? "" : "×" + amount;
            if (count.Text != text)
            {
                count.Text = text;
                // Shrinks the count text to fit its label: size = min(16, 16 × label width / text
                // width at size 16). Example: a 64-wide label with 80-wide text gives 12.8, so
                // size 12. Max(1, …) avoids dividing by zero on empty text.
                count.AddThemeFontSizeOverride("font_size", Math.Min(16,
                    (int)(16 * count.Size.X / Math.Max(1, count.GetThemeFont("font").GetStringSize(text, HorizontalAlignment.Left, -1, 16).X))));
            }
        }
        RefreshSnailInteraction();
        _wisdom.SetFertilizerSelected(Tool == ZenGardenTool.TreeFood);
        RefreshWheelbarrow();
    }

    /// <summary>
    /// Runs only while tree food is held, the tree is not already growing, nothing else is caring
    /// and the session allows feeding. The feeding save is staged like other care, and a failed
    /// save cancels the tree's feeding presentation.
    /// </summary>
    private void FeedWisdomTree()
    {
        if (Tool != ZenGardenTool.TreeFood || _wisdom.IsGrowing || IsCaring || !Session.CanFeedTree) return;
        _pendingCare = async () =>
        {
            bool saved = await Session.FeedTree();
            if (saved) { AudioManager.Instance.AudioPlay("Grow"); _wisdom.Grow(Session.State.TreeHeight); }
            else _wisdom.CancelFeeding();
            return saved;
        };
        Func<Task<bool>> transaction = _pendingCare;
        // The tree calls back once its feeding presentation is ready to commit. The check skips
        // the commit if this transaction was already flushed or replaced, for example by leaving.
        _wisdom.Feed(() => { if (_pendingCare == transaction) CompleteCare(); });
        // PlayCareSound throws for TreeFood, so the fertilizer sound is used.
        PlayCareSound(ZenGardenTool.Fertilizer);
        CancelTool();
    }

    /// <summary>
    /// The preview node sits in the cursor while the wheelbarrow is held, and in the tray icon
    /// otherwise.
    /// </summary>
    private void RefreshWheelbarrow()
    {
        TextureRect slot = Tool == ZenGardenTool.Wheelbarrow ? _cursor : _toolIcons[ZenGardenTool.Wheelbarrow];
        if (_barrowPreview.GetParent() != slot) _barrowPreview.Reparent(slot, false);
        ZenGardenPlant carried = Session.State.Plants.FirstOrDefault(plant => plant.Garden == ZenGardenKind.Wheelbarrow);
        string carriedId = carried?.Id ?? "";
        // Rebuilt only when the carried plant changes. The board may supply its own node for the
        // carried plant; if it cannot, a potted copy is created.
        if (carriedId != _barrowId)
        {
            _barrowId = carriedId;
            Board.ReleaseCarriedPlant();
            foreach (Node child in _barrowPreview.GetChildren()) { _barrowPreview.RemoveChild(child); child.QueueFree(); }
            if (carried != null && !Board.ShowCarriedPlant(carried, _barrowPreview))
                ZenGardenAnimation.CreatePotted(Session.Catalog[carried.Packet], carried.Age, carried.IsAquatic, _barrowPreview, _canvas, Vector2.Zero, 1, carried.FacingLeft);
        }
        if (carried == null) return;
        // The preview is scaled to the icon's fit and shrinks with age (1 → 0.6, 2 → 0.5,
        // otherwise 0.4). Example: fit scale 1 and age 1 give a 0.6 scale at offset (55, 42 −
        // 32.4) = (55, 9.6) from the centered icon.
        Vector2 iconSize = slot.Texture.GetSize();
        float scale = Math.Min(slot.Size.X / iconSize.X, slot.Size.Y / iconSize.Y);
        float preview = carried.Age switch { 1 => .6f, 2 => .5f, _ => .4f };
        _barrowPreview.Scale = Vector2.One * (scale * preview);
        _barrowPreview.Position = (slot.Size - iconSize * scale) * .5f + (new Vector2(55, 42) - new Vector2(0, 54) * preview) * scale;
    }

    /// <summary>
    /// Commits staged care and saves before leaving. If either fails, the screen stays and
    /// refreshes. A repeated call after _leaving is set skips the save.
    /// </summary>
    private async void Leave()
    {
        if (_transitioning) return;
        _transitioning = true;
        try
        {
        if (!_leaving && IsReady && (!await CompleteCare() || !await Session.Save()))
        {
            if (IsReady) Refresh();
            return;
        }
        long perf = TowerDefensePerfProfiler.Begin();
        _leaving = true;
        // Drops are cleared from the in-memory state before the scene changes.
        Session?.State.Drops.Clear();
        Global.Instance.mainMenuShowMoreModes = false;
        SceneManager.Instance.ChangeScene("MainMenu", true);
        TowerDefensePerfProfiler.End("zenGarden.navigation.leave", perf, 0);
        }
        finally { _transitioning = false; }
    }

    /// <summary>
    /// Ends the garden presentation mode set in _Ready and starts hiding the coin bank this screen
    /// showed.
    /// </summary>
    public override void _ExitTree()
    {
        if (ResourceManager.Instance != null) ResourceManager.Instance.GardenPresentation = false;
        TowerDefenseManager.Instance.coinBank.StartHide();
    }

    /// <summary>
    /// BuildLayout calls this before Session exists, hence the null check. The gold upgrade
    /// switches only the watering can art.
    /// </summary>
    private Texture2D ToolTexture(ZenGardenTool tool)
    {
        string name = tool switch
        {
            ZenGardenTool.Water => Session != null && Session.State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan)
                ? "WateringCanGold" : "WateringCan",
            ZenGardenTool.Fertilizer => "Fertilizer",
            ZenGardenTool.Spray => "bug_spray",
            ZenGardenTool.Music => "Phonograph",
            ZenGardenTool.Chocolate => "chocolate",
            ZenGardenTool.Wheelbarrow => "Zen_WheelBarrow",
            ZenGardenTool.Sell => "Zen_MoneySign",
            ZenGardenTool.TreeFood => "TreeFood",
            _ => "Zen_GardenGlove"
        };
        if (!_toolTextures.TryGetValue(name, out Texture2D texture))
        {
            texture = GD.Load<Texture2D>($"res://Asset/Texture/GUI/ZenGarden/{name}.png");
            _toolTextures.Add(name, texture);
        }
        return texture;
    }

    /// <summary>
    /// Only the five care tools have a sound here; any other tool throws. Plays from the start
    /// through the audio member found by MemberFind.
    /// </summary>
    private void PlayCareSound(ZenGardenTool tool)
    {
        long perf = TowerDefensePerfProfiler.Begin();
        string sound = tool switch
        {
            ZenGardenTool.Water => "GardenWatering",
            ZenGardenTool.Fertilizer => "GardenFertilizer",
            ZenGardenTool.Spray => "GardenSpray",
            ZenGardenTool.Music => "GardenMusic",
            ZenGardenTool.Chocolate => "GardenWake",
            _ => throw new ArgumentOutOfRangeException(nameof(tool))
        };
        AudioManager.Instance.MemberFind(sound, AudioManagerEnum.TYPE.SFX).Play(0);
        TowerDefensePerfProfiler.End("zenGarden.care.sound", perf, 0);
    }

    private void PlayToolEffect(ZenGardenTool tool, int slot)
    {
        long perf = TowerDefensePerfProfiler.Begin();
        PlayPreparedCareEffect(tool, slot);
        TowerDefensePerfProfiler.End("zenGarden.care.effect", perf, 0);
    }

    /// <summary>
    /// Single entry point for flushing care. Active watering takes precedence and is committed in
    /// full. A commit already in flight is returned so callers share it. With nothing staged, it
    /// just waits for any running save. Otherwise the staged transaction is taken and cleared so it
    /// runs only once.
    /// </summary>
    private Task<bool> CompleteCare()
    {
        if (_wateringTargets.Count > 0) return FinishAllWatering();
        if (_careCompletion is { IsCompleted: false }) return _careCompletion;
        if (_pendingCare == null) return Session.IsSaving ? Session.PendingSave : Task.FromResult(true);
        var pending = _pendingCare;
        _pendingCare = null;
        return _careCompletion = CompleteCareCore(pending);
    }

    /// <summary>
    /// Waits for any running save before committing. On failure, the session's message is shown as
    /// an orange floating notice. It always refreshes afterwards, so the UI reflects whatever state
    /// resulted.
    /// </summary>
    private async Task<bool> CompleteCareCore(Func<Task<bool>> pending)
    {
        if (Session.IsSaving) await Session.PendingSave;
        bool success = await pending();
        long perf = TowerDefensePerfProfiler.Begin();
        if (!success) BroadCastManager.Instance.BroadCastFloatCreate(Session.Message, Colors.OrangeRed);
        Refresh();
        TowerDefensePerfProfiler.End("zenGarden.care.complete", perf, 0);
        return success;
    }

    /// <summary>
    /// Skipped while saving, caring, switching or in the shop, so a tick never overlaps a commit.
    /// After the await, the screen may already be gone, so Refresh is gated on being in the tree.
    /// </summary>
    private async Task TickGarden()
    {
        if (Session.IsSaving || IsCaring || _transitioning || _shopOpen) return;
        await Session.Tick();
        if (IsInstanceValid(this) && IsInsideTree()) Refresh();
    }

    /// <summary>
    /// Callers run this after CompleteCare has flushed staged care, so stopping the animations and
    /// the chocolate tween drops no pending transaction.
    /// </summary>
    private void ClearCareEffects()
    {
        foreach (var pair in _careEffects) if (pair.Value.Visible) RestCareEffect(pair.Key);
        _chocolateTween?.Kill();
        _chocolateEffect.Hide();
        _chocolateEffect.Name = "PreparedChocolate";
    }

    /// <summary>
    /// Creates each care animation once, at rest, so playing one later only repositions and
    /// restarts it.
    /// </summary>
    private void PrepareCareEffects()
    {
        foreach ((ZenGardenTool tool, string folder) in new[] {
            (ZenGardenTool.Fertilizer, "Fertilizer"),
            (ZenGardenTool.Spray, "BugSpray"),
            (ZenGardenTool.Music, "Phonograph")})
        {
            var effect = ZenGardenAnimation.CreateEffect(
                $"res://Asset/Anime/Effect/ZenGarden/{folder}/{folder}.tscn", "Use", _canvas, _canvas, Vector2.Zero, .8f, false);
            effect.ZIndex = 60;
            // Plays the clip at the shared tool frame rate. Example: a tool rate of 24 on a 30 fps
            // clip gives a time scale of 0.8.
            effect.timeScale = ZenGardenAnimation.ToolFrameRate / effect.flashAnimeData.frameRate;
            _careEffects.Add(tool, effect);
            effect.OnAnimeCompleted += _ => FinishCareEffect(tool);
            RestCareEffect(tool);
        }
        // Each garden sound is looked up once during preparation; the returned members are not
        // kept.
        foreach (string sound in new[] {"GardenWatering", "GardenFertilizer", "GardenSpray", "GardenMusic", "GardenWake",
            "GardenTap", "GardenToolPick", "GardenEmpty", "GardenHypnosis", "GardenPlant2", "GardenRewardSpawn", "GardenChime", "GardenCeramic",
            "GardenTapGlass", "CoinPick", "CoinFall", "Diamond", "LoadingBarFlower", "Grow", "Prize", "Plant",
            "PlantWater", "ShopClose"})
            AudioManager.Instance.MemberFind(sound, AudioManagerEnum.TYPE.SFX);
        // Chocolate has no animation; a plain 40×40 picture is moved by a tween instead.
        _chocolateEffect = ZenGardenBoard.Picture("chocolate.png", Vector2.Zero, new Vector2(40, 40));
        _chocolateEffect.Name = "PreparedChocolate"; _chocolateEffect.ZIndex = 60; _chocolateEffect.Hide();
        _canvas.AddChild(_chocolateEffect);
    }

    /// <summary>
    /// Captures the transaction staged just before, so a late finish cannot commit a newer one.
    /// Chocolate falls 30 px over 0.45 s, fades over 0.15 s, then hides and commits if its
    /// transaction is still pending.
    /// </summary>
    private void PlayPreparedCareEffect(ZenGardenTool tool, int slot)
    {
        Func<Task<bool>> transaction = _pendingCare;
        if (tool == ZenGardenTool.Chocolate)
        {
            _chocolateEffect.Name = "CareEffect";
            _chocolateEffect.Position = Board.SlotPosition(slot) + new Vector2(20, 10);
            _chocolateEffect.Modulate = Colors.White; _chocolateEffect.Show();
            _chocolateTween?.Kill(); _chocolateTween = _chocolateEffect.CreateTween();
            _chocolateTween.TweenProperty(_chocolateEffect, "position", _chocolateEffect.Position + new Vector2(0, 30), .45);
            _chocolateTween.TweenProperty(_chocolateEffect, "modulate:a", 0f, .15);
            _chocolateTween.TweenCallback(Callable.From(() =>
            {
                _chocolateEffect.Hide(); _chocolateEffect.Name = "PreparedChocolate";
                if (_pendingCare == transaction) _ = CompleteCare();
            }));
            return;
        }
        // Other tools record their transaction per tool, offset the effect per tool from the slot,
        // re-enable processing and restart "Use" from frame 0.
        AdobeAnimateSprite effect = _careEffects[tool];
        _effectCare[tool] = transaction;
        effect.Name = "CareEffect";
        effect.Position = Board.SlotPosition(slot) + tool switch
        {
            ZenGardenTool.Music => new Vector2(20, 34),
            ZenGardenTool.Spray => new Vector2(54, 0),
            _ => Vector2.Zero
        };
        effect.ProcessMode = ProcessModeEnum.Inherit;
        effect.SetAnimation("Use", false, 0);
        effect.SetFrozenPreview(false);
        effect.Show();
    }

    /// <summary>
    /// Completion events from an effect already at rest are ignored. The effect is rested before
    /// committing, and the commit runs only if its recorded transaction is still the pending one.
    /// </summary>
    private void FinishCareEffect(ZenGardenTool tool)
    {
        if (!_careEffects[tool].Visible) return;
        Func<Task<bool>> transaction = _effectCare[tool];
        RestCareEffect(tool);
        if (_pendingCare == transaction) _ = CompleteCare();
    }

    /// <summary>
    /// Hides, freezes and disables the effect so it costs nothing while idle, and forgets its
    /// transaction.
    /// </summary>
    private void RestCareEffect(ZenGardenTool tool)
    {
        AdobeAnimateSprite effect = _careEffects[tool];
        effect.Hide();
        effect.SetFrozenPreview(true);
        effect.ProcessMode = ProcessModeEnum.Disabled;
        effect.Name = "Prepared" + tool;
        _effectCare.Remove(tool);
    }

    /// <summary>
    /// Stacks the backdrop, shader background and clipped 800×600 canvas, then puts the board, the
    /// nine tool trays, the navigation and shop buttons, the snail button, the wisdom tree and the
    /// cursor on the canvas. Later children draw above earlier ones unless ZIndex says otherwise.
    /// Tray positions are set later by RefreshTools.
    /// </summary>
    private void BuildLayout()
    {
        var backdrop = new ColorRect { Color = new Color("142119"), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(backdrop); backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _gardenBackgroundMaterial = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://Scene/ZenGarden/ZenGardenBackground.gdshader")
        };
        _gardenBackground = new TextureRect
        {
            Name = "GardenBackground",
            Visible = false,
            Material = _gardenBackgroundMaterial,
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            TextureFilter = TextureFilterEnum.Linear,
            TextureRepeat = TextureRepeatEnum.Disabled
        };
        AddChild(_gardenBackground);
        _gardenBackground.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _canvas = new Control { Name = "ClassicCanvas", Size = new Vector2(800, 600), ClipContents = true, MouseFilter = MouseFilterEnum.Ignore };
        // The material used by ResizeCanvas already exists at this point, so the immediate call is
        // valid.
        AddChild(_canvas); Resized += ResizeCanvas; ResizeCanvas();
        Board = new ZenGardenBoard { Name = "Board", Size = new Vector2(800, 600) };
        Board.GardenChanged += ShowGardenBackground;
        _canvas.AddChild(Board);
        foreach (ZenGardenTool tool in new[] { ZenGardenTool.Water, ZenGardenTool.Fertilizer, ZenGardenTool.Spray, ZenGardenTool.Music, ZenGardenTool.Chocolate, ZenGardenTool.Move, ZenGardenTool.Sell, ZenGardenTool.Wheelbarrow, ZenGardenTool.TreeFood })
        {
            var mount = GD.Load<PackedScene>("res://Prefab/GUI/Button/SpriteBrightButton/SpriteBrightButton.tscn").Instantiate<SpriteBrightButton>();
            mount.Name = "ToolMount" + tool; mount.ZIndex = 30;
            mount.ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize;
            mount.Texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/ToolTray.png");
            mount.Size = new Vector2(70, 72);
            mount.autoSize = true;
            mount.PlayDefaultPressSound = false;
            _canvas.AddChild(mount);
            mount.button.Name = "Tool" + tool;
            // Each iteration's foreach variable is captured separately, so every tray selects its
            // own tool.
            mount.OnPressed += () => SelectTool(tool);
            var icon = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Texture = ToolTexture(tool), Position = new Vector2(4, 4), Size = new Vector2(62, 62), MouseFilter = MouseFilterEnum.Ignore, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
            mount.AddChild(icon);
            _toolIcons.Add(tool, icon);
            Label count = Caption("", new Vector2(3, 47), new Vector2(64, 23), 16);
            count.HorizontalAlignment = HorizontalAlignment.Right;
            count.ClipText = true;
            mount.AddChild(count);
            _toolCounts.Add(tool, count);
            if (tool == ZenGardenTool.Wheelbarrow)
            {
                // The preview starts inside the wheelbarrow icon; RefreshWheelbarrow reparents it
                // as the tool changes.
                _barrowPreview = new Control { Name = "WheelbarrowLoad", MouseFilter = MouseFilterEnum.Ignore, ZIndex = 1 };
                icon.AddChild(_barrowPreview);
            }
        }
        var next = ImageButton("NextGarden", "res://Asset/Texture/GUI/ZenGarden/NextGarden.png", "res://Asset/Texture/GUI/ZenGarden/NextGarden.png", new Vector2(566, 0), new Vector2(60, 60), NextGarden);
        _canvas.AddChild(next);
        var back = GD.Load<PackedScene>("res://Prefab/GUI/Button/MainButton.tscn").Instantiate<MainButton>();
        back.Name = "Back"; back.ZIndex = 30; back.IgnoreTextureSize = true;
        back.Position = new Vector2(675, 0); back.Size = new Vector2(117, 46); back.text = "MAINMENU";
        back.Pressed += Leave; _canvas.AddChild(back);
        back.label.AddThemeFontSizeOverride("font_size", 18);
        _shopButton = ImageButton("Shop", "res://Asset/Texture/GUI/MainMenu/SelectorScreenStore.png", "res://Asset/Texture/GUI/MainMenu/SelectorScreenStoreHighlight.png", new Vector2(652, 46), new Vector2(96, 48), OpenShop);
        _shopButton.Visible = GlobalFeatureManager.Instance.IsUnlocked("Shop"); _canvas.AddChild(_shopButton);
        _snailButton = TransparentButton("Snail", new Vector2(94, 450), new Vector2(84, 90), ClickSnail);
        _snailButton.ZIndex = 20;
        _canvas.AddChild(_snailButton);
        _wisdom = new ZenGardenWisdom { Name = "WisdomTree", Size = new Vector2(800, 600), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _wisdom.FeedRequested += FeedWisdomTree;
        _canvas.AddChild(_wisdom);
        _cursor = new TextureRect { Name = "HeldTool", ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Size = new Vector2(70, 70), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore, ZIndex = 100, Visible = false };
        _canvas.AddChild(_cursor);
    }

    /// <summary>
    /// Letterboxes the canvas at the largest uniform scale that fits. Example: a 1920×1080 window
    /// gives min(2.4, 1.8) = 1.8, so a 1440×1080 canvas at (240, 0), and canvas_extent (1.333, 1).
    /// The scale &gt; 0 check avoids dividing by a zero size.
    /// </summary>
    private void ResizeCanvas()
    {
        float scale = Math.Min(Size.X / 800, Size.Y / 600);
        _canvas.Scale = Vector2.One * scale;
        Vector2 fitted = _canvas.Size * scale;
        _canvas.Position = (Size - fitted) * .5f;
        if (scale > 0) _gardenBackgroundMaterial.SetShaderParameter("canvas_extent", Size / fitted);
    }

    /// <summary>
    /// The wisdom tree has no background image, so the rect is hidden there.
    /// </summary>
    private void ShowGardenBackground(ZenGardenKind kind)
    {
        string name = kind switch
        {
            ZenGardenKind.Greenhouse => "Greenhouse.png",
            ZenGardenKind.Mushroom => "Mushroom.png",
            ZenGardenKind.Aquarium => "Aquarium.png",
            _ => null
        };
        _gardenBackground.Visible = name != null;
        if (name == null) return;
        Texture2D texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/" + name);
        _gardenBackground.Texture = texture;
        // Texture aspect relative to canvas aspect. Example: a 1400×600 texture on the 800×600
        // canvas gives 1400 × 600 / (600 × 800) = 1.75.
        float artworkWidth = texture.GetWidth() * _canvas.Size.Y / (texture.GetHeight() * _canvas.Size.X);
        _gardenBackgroundMaterial.SetShaderParameter("artwork_width", artworkWidth);
    }

    /// <summary>
    /// Empty style boxes for every state leave only the button's children visible while it keeps
    /// its hit area.
    /// </summary>
    private static Button TransparentButton(string name, Vector2 position, Vector2 size, Action pressed)
    {
        var button = new Button { Name = name, Position = position, Size = size, FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand };
        foreach (string state in new[] { "normal", "hover", "pressed", "focus" })
            button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// The click mask treats pixels of the normal texture with alpha below 0.1 as not clickable.
    /// The pressed state reuses the hover art.
    /// </summary>
    private static Godot.TextureButton ImageButton(string name, string normal, string hover, Vector2 position, Vector2 size, Action pressed)
    {
        var button = new Godot.TextureButton { Name = name, IgnoreTextureSize = true, TextureNormal = GD.Load<Texture2D>(normal), TextureHover = GD.Load<Texture2D>(hover), Position = position, Size = size, StretchMode = Godot.TextureButton.StretchModeEnum.KeepAspectCentered, FocusMode = Control.FocusModeEnum.None, MouseDefaultCursorShape = Control.CursorShape.PointingHand, ZIndex = 30 };
        Bitmap mask = new();
        mask.CreateFromImageAlpha(button.TextureNormal.GetImage(), .1f);
        button.TextureClickMask = mask;
        button.TexturePressed = button.TextureHover;
        button.Pressed += pressed;
        return button;
    }

    private static Label Caption(string text, Vector2 position, Vector2 size, int fontSize)
    {
        var label = new Label { Text = text, Position = position, Size = size, MouseFilter = MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", new Color("fff0bf"));
        label.AddThemeColorOverride("font_shadow_color", new Color("231a10"));
        label.AddThemeConstantOverride("shadow_offset_x", 1); label.AddThemeConstantOverride("shadow_offset_y", 1);
        return label;
    }

    /// <summary>
    /// _transitioning is held while care commits and the state saves, and released on failure. Once
    /// the shop is shown, _shopOpen takes over blocking, so _transitioning is released before
    /// waiting for the shop to close.
    /// </summary>
    private async void OpenShop()
    {
        if (!IsReady || _shopOpen || _transitioning || !GlobalFeatureManager.Instance.IsUnlocked("Shop")) return;
        _transitioning = true;
        if (!await CompleteCare() || !await Session.Save()) { _transitioning = false; return; }
        long shopPerf = TowerDefensePerfProfiler.Begin();
        // Drops are cleared and effects rested before the shop covers the garden; the wisdom tree
        // stops processing meanwhile.
        CancelTool(); ClearCareEffects(); Session.State.Drops.Clear(); Board.Refresh();
        _shopOpen = true; _wisdom.ProcessMode = ProcessModeEnum.Disabled;
        var shop = (Shop)DialogManager.Instance.DialogCreate("Shop");
        shop.currentCategory = "Garden";
        _transitioning = false;
        TowerDefensePerfProfiler.End("zenGarden.shop.open", shopPerf, 0);
        await shop.WaitForClose();
        if (!IsInsideTree()) return;
        long returnPerf = TowerDefensePerfProfiler.Begin();
        // After the shop closes, the state resumes at Session.Now and the board is rebuilt from
        // it. The tree processes again only if it is the visible garden.
        Session.State.Resume(Session.Now);
        Board.Rebuild(); _shopOpen = false;
        _wisdom.ProcessMode = _wisdom.Visible ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
        Refresh();
        TowerDefensePerfProfiler.End("zenGarden.shop.return", returnPerf, 0);
    }

    /// <summary>
    /// The snail always starts asleep. Unless it should be awake, it is placed on the sleeping
    /// line, and the state's Y is synced to the placed position. RefreshSnail later plays "Out" if
    /// it should be awake.
    /// </summary>
    private void InitializeSnailPosition()
    {
        SnailPosition = new Vector2(Session.State.SnailX, SnailShouldBeAwake ? Session.State.SnailY : SnailSleepY);
        _snailGoal = SnailPosition;
        Session.State.SnailY = SnailPosition.Y;
        _snailSleep = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/SleepZ/SleepZ.tscn", "Idle", _snailButton, _canvas, new Vector2(57.44f, 42.44f), .8f, true);
        _snailSleep.Name = "SnailSleepZ";
        _snailSleep.ZIndex = 1;
        PutSnailToSleep();
    }

    private void RefreshSnail()
    {
        _snailButton.Visible = Session.State.HasSnail && Session.State.CurrentGarden == ZenGardenKind.Greenhouse;
        // A snail that should be awake while still in its sleep state starts its "Out" clip; that
        // clip's completion starts crawling.
        if (_snailButton.Visible && SnailShouldBeAwake && _snailClip == "Sleep") PlaySnailClip("Out", false);
        RefreshSnailInteraction();
    }

    /// <summary>
    /// When the snail is not clickable, its button ignores the mouse so clicks reach the slots
    /// beneath. Hovering a clickable snail brightens it by 0.3.
    /// </summary>
    private void RefreshSnailInteraction()
    {
        bool interactive = CanClickSnail;
        _snailButton.MouseFilter = interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        bool highlighted = interactive && _snailButton.IsHovered();
        if (_snailHighlighted == highlighted) return;
        _snailHighlighted = highlighted;
        ZenGardenAnimation.SetBrightness(_snail, highlighted ? .3f : 0);
    }

    /// <summary>
    /// The tool is captured, any running save is awaited, and everything is rechecked before
    /// waking. With chocolate, the wake is flagged as a chocolate wake and extra sounds play.
    /// </summary>
    private async void ClickSnail()
    {
        if (!CanClickSnail) return;
        ZenGardenTool selected = Tool;
        if (Session.IsSaving) await Session.PendingSave;
        if (!IsInstanceValid(this) || !IsInsideTree() || !CanClickSnail || Tool != selected) return;
        if (await Session.WakeSnail(selected == ZenGardenTool.Chocolate))
        {
            AudioManager.Instance.AudioPlay("GardenTap");
            if (selected == ZenGardenTool.Chocolate)
            {
                AudioManager.Instance.AudioPlay("GardenWake");
                AudioManager.Instance.AudioPlay("GardenHypnosis");
            }
            CancelTool();
        }
        Refresh();
    }

    /// <summary>
    /// Chocolate doubles the snail's animation speed while crawling or turning. Movement only
    /// happens in those two states.
    /// </summary>
    private void UpdateSnail(float delta)
    {
        if (!Session.State.HasSnail || Session.State.CurrentGarden != ZenGardenKind.Greenhouse) return;
        RefreshSnailInteraction();
        bool chocolate = Session.State.SnailChocolateUntil > Session.Now;
        _snail.timeScale = _snailClip is "Crawl" or "Turn" && chocolate ? 2 : 1;
        if (_snailClip is not ("Crawl" or "Turn")) return;
        bool awake = SnailShouldBeAwake;
        // A snail that should sleep and has reached the sleeping line first turns to face left if
        // needed; the next frame then plays "In".
        if (!awake && SnailPosition.Y >= SnailSleepY && _snailClip == "Crawl")
        {
            if (_snailFacingRight) { _snailTurnsRight = false; PlaySnailClip("Turn", false); }
            else PlaySnailClip("In", false);
            return;
        }

        Vector2 nose = SnailPosition + new Vector2(37, 27);
        long now = Session.Now;
        // The first greenhouse coin on the ground within 20 px of the snail's nose is collected,
        // at most one per frame and not while saving.
        if (!Session.IsSaving) foreach (ZenGardenCoin drop in Session.State.Drops)
        {
            if (drop.Garden != ZenGardenKind.Greenhouse || !Board.IsCoinOnGround(drop.Id)
                || drop.ExpiresAt <= now || nose.DistanceTo(ZenGardenBoard.CoinPosition(drop)) >= 20) continue;
            Collect(drop.Id);
            break;
        }

        if (_snailClip != "Crawl") return;
        // A sleepy snail heads straight down to Y 471 at its current goal X. The clamp below stops
        // it at 461, which satisfies the sleep check.
        if (!awake)
        {
            if (!_snailReturning) _snailGoal = new Vector2(_snailGoal.X, 471);
            _snailReturning = true;
        }
        else
        {
            // An awake snail picks a new goal every second or on arrival within 5 px. Coming back
            // from returning forces an immediate pick.
            if (_snailReturning) _snailRetarget = 0;
            _snailReturning = false;
            _snailRetarget -= delta;
            if (_snailRetarget <= 0 || SnailPosition.DistanceTo(_snailGoal) < 5) PickSnailGoal();
        }
        // Holding chocolate near a snail without an active chocolate effect shows it idle; it
        // neither turns nor moves.
        bool hypnotized = Tool == ZenGardenTool.Chocolate && !chocolate;
        string pose = hypnotized ? "Idle" : "Crawl";
        if (_snail.clip != pose) _snail.SetAnimation(pose, true, 0);
        bool faceRight = _snailGoal.X > SnailPosition.X;
        // Turning starts only when the goal lies more than 5 px on the other side, which avoids
        // flip-flopping near the goal.
        if (!hypnotized && faceRight != _snailFacingRight && Math.Abs(_snailGoal.X - SnailPosition.X) > 5)
        {
            _snailTurnsRight = faceRight; PlaySnailClip("Turn", false); return;
        }
        if (hypnotized) return;
        // Horizontal speed follows the crawl animation's ground track, at least 100 px/s on
        // chocolate.
        float horizontalSpeed = GroundTrackSpeed();
        if (chocolate) horizontalSpeed = Math.Max(horizontalSpeed, 100);
        float verticalDistance = Math.Abs(_snailGoal.Y - SnailPosition.Y);
        // Vertical speed eases from 20% within 5 px of the goal to full beyond 20 px. Example: at
        // 12.5 px without chocolate, t = 0.5, giving 100 × 0.6 = 60 px/s.
        float verticalSpeed = (chocolate ? 200 : 100) * Mathf.Lerp(.2f, 1, Mathf.Clamp((verticalDistance - 5) / 15, 0, 1));
        Vector2 target = new(Mathf.MoveToward(SnailPosition.X, _snailGoal.X, delta * horizontalSpeed),
            Mathf.MoveToward(SnailPosition.Y, _snailGoal.Y, delta * verticalSpeed));
        if (_snailReturning) target.Y = Math.Min(target.Y, SnailSleepY);
        // The position is written into the session state every frame, so a later save keeps where
        // the snail was.
        SnailPosition = target; Session.State.SnailX = target.X; Session.State.SnailY = target.Y;
    }

    /// <summary>
    /// Coins win over wandering, and the lowest score is chosen: distance minus 80 for a value-1000
    /// coin or 40 for a value-50 coin. The current goal coin gets a further 20 plus up to 40 more
    /// as it ages past 30 s. Example: the current goal coin, 100 px away, value 50, aged 45 s
    /// scores 100 − 40 − 40 = 20.
    /// </summary>
    private void PickSnailGoal()
    {
        _snailRetarget = 1;
        Vector2 nose = SnailPosition + new Vector2(37, 27);
        long now = Session.Now;
        ZenGardenCoin target = null; double best = double.PositiveInfinity;
        foreach (ZenGardenCoin drop in Session.State.Drops)
        {
            if (drop.Garden != ZenGardenKind.Greenhouse || !Board.IsCoinOnGround(drop.Id) || drop.ExpiresAt <= now) continue;
            Vector2 coin = ZenGardenBoard.CoinPosition(drop);
            double score = nose.DistanceTo(coin) - (drop.Value == 1000 ? 80 : drop.Value == 50 ? 40 : 0)
                - (coin.DistanceTo(_snailGoal + new Vector2(37, 27)) < 5 ? 20 + Math.Clamp(now - drop.CreatedAt - 30, 0, 30) * 4.0 / 3 : 0);
            if (score < best) { best = score; target = drop; }
        }
        // The goal is offset so that the nose, not the button origin, lands on the coin.
        if (target != null) { _snailGoal = ZenGardenBoard.CoinPosition(target) - new Vector2(37, 27); return; }
        // Without coins, the snail keeps its current wander goal until within 10 px of it.
        if (SnailPosition.DistanceTo(_snailGoal) > 10) return;
        // Weighted pick among 32 slots. Empty slots weigh 1; an occupied greenhouse slot weighs
        // 2000 minus the vertical distance from its plant row to the snail. Example: one plant 100
        // px away weighs 1900, giving total 32 + 1899 = 1931. Random.Next(total) is then
        // subtracted slot by slot until it goes negative.
        Array.Fill(_snailWeights, 1);
        int total = _snailWeights.Length;
        foreach (ZenGardenPlant plant in Session.State.Plants)
        {
            if (plant.Garden != ZenGardenKind.Greenhouse) continue;
            float plantY = ZenGardenBoard.GetSlotOrigin(ZenGardenKind.Greenhouse, plant.Slot).Y + 80;
            _snailWeights[plant.Slot] = 2000 - (int)Math.Abs(plantY - SnailPosition.Y);
            total += _snailWeights[plant.Slot] - 1;
        }
        int choice = Random.Shared.Next(total);
        for (int slot = 0; slot < _snailWeights.Length; slot++)
        {
            choice -= _snailWeights[slot];
            if (choice >= 0) continue;
            _snailGoal = ZenGardenBoard.GetSlotOrigin(ZenGardenKind.Greenhouse, slot) + new Vector2(15, 80);
            break;
        }
    }

    /// <summary>
    /// Derives crawl speed from the animation. In the current and next crawl frames, it finds the
    /// first slice on the "_ground" layer and compares element 4 of each slice's six transform
    /// values. The gain is scaled by frame rate, time scale and 15, and negative gains count as 0.
    /// </summary>
    private float GroundTrackSpeed()
    {
        var data = _snail.flashAnimeData;
        Vector2I range = data.clips["Crawl"].AsVector2I();
        // Frames are clamped inside the Crawl clip range. On the last frame, next equals frame, so
        // that frame yields speed 0.
        int frame = Math.Clamp(_snail.frameIndex, range.X, range.Y - 1), next = Math.Min(frame + 1, range.Y - 1);
        int layer = data.layerDictionary["_ground"].AsInt32();
        int current = data.frameOffsets[frame]; while (current < data.frameOffsets[frame] + data.frameCounts[frame] && data.sliceLayerIds[current] != layer) current++;
        int subsequent = data.frameOffsets[next]; while (subsequent < data.frameOffsets[next] + data.frameCounts[next] && data.sliceLayerIds[subsequent] != layer) subsequent++;
        return Math.Max(0, data.sliceTransforms[subsequent * 6 + 4] - data.sliceTransforms[current * 6 + 4]) * (float)(data.frameRate * _snail.timeScale) * 15;
    }

    /// <summary>
    /// Any clip start hides the sleep Zs and unfreezes the sprite. Crawl and turn speed is doubled
    /// while chocolate is active.
    /// </summary>
    private void PlaySnailClip(string clip, bool loop)
    {
        _snailClip = clip; _snailSleep.Hide(); _snail.SetFrozenPreview(false);
        _snail.SetAnimation(clip, loop);
        _snail.timeScale = clip is "Crawl" or "Turn" && Session.State.SnailChocolateUntil > Session.Now ? 2 : 1;
        RefreshSnailInteraction();
    }

    /// <summary>
    /// Sleep shows the first frame of "Out" frozen. UpdateChild and QueueRedraw make that frozen
    /// frame draw immediately.
    /// </summary>
    private void PutSnailToSleep()
    {
        _snailClip = "Sleep";
        _snail.SetAnimation("Out", false, 0);
        _snail.frameIndex = _snail.flashAnimeData.clips["Out"].AsVector2I().X;
        _snail.SetFrozenPreview(true);
        _snail.UpdateChild();
        _snail.QueueRedraw();
        _snailSleep.Show();
        RefreshSnailInteraction();
    }

    /// <summary>
    /// A finished turn applies the new facing by mirroring the X scale and resumes crawling. A
    /// finished "Out" resumes crawling with an immediate goal pick, and a finished "In" puts the
    /// snail to sleep.
    /// </summary>
    private void SnailAnimationCompleted(string clip)
    {
        if (clip == "Turn") { _snailFacingRight = _snailTurnsRight; _snail.Scale = new Vector2(_snailFacingRight ? -.8f : .8f, .8f); PlaySnailClip("Crawl", true); }
        else if (clip == "Out") { _snailRetarget = 0; PlaySnailClip("Crawl", true); }
        else if (clip == "In") PutSnailToSleep();
    }

    /// <summary>
    /// Creates the first can in advance, plus the gold reticle, whose shader uses a separate alpha
    /// mask texture.
    /// </summary>
    private void PrepareWateringCan()
    {
        CreateWateringCan();
        ShaderMaterial reticleMaterial = new() { Shader = GD.Load<Shader>("res://Scene/ZenGarden/GoldWateringReticle.gdshader") };
        reticleMaterial.SetShaderParameter("alpha_mask", GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/Zen_GoldToolReticle_.png"));
        _wateringReticle = ZenGardenBoard.Picture("Zen_GoldToolReticle.png", Vector2.Zero, new Vector2(193, 196));
        _wateringReticle.Name = "GoldWateringReticle";
        _wateringReticle.Material = reticleMaterial;
        _wateringReticle.ZIndex = 99; _wateringReticle.Hide();
        _canvas.AddChild(_wateringReticle);
    }

    /// <summary>
    /// The reticle is offset (87, 72) from the pointer. It shows only for the gold can, outside the
    /// wisdom tree, with no shop or sell dialog open, and with the pointer inside the canvas.
    /// </summary>
    private void RefreshWateringReticle()
    {
        _wateringReticle.Position = _pointer - new Vector2(87, 72);
        _wateringReticle.Visible = !_leaving && !_shopOpen && !IsInstanceValid(_sellDialog)
            && Tool == ZenGardenTool.Water
            && Session.State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan)
            && Session.State.CurrentGarden != ZenGardenKind.WisdomTree
            && new Rect2(Vector2.Zero, _canvas.Size).HasPoint(_pointer);
    }

    /// <summary>
    /// Adds a can to the pool. Its completion commits only while it still holds targets, so a can
    /// at rest ignores stray completions.
    /// </summary>
    private Watering CreateWateringCan()
    {
        var action = new Watering
        {
            Can = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/ZenGarden/WateringCan/WateringCan.tscn",
                "Water", _canvas, _canvas, Vector2.Zero, .8f, false)
        };
        action.Can.ZIndex = 60;
        action.Can.timeScale = ZenGardenAnimation.ToolFrameRate / action.Can.flashAnimeData.frameRate;
        action.Can.OnAnimeCompleted += clip =>
        {
            if (action.Targets != null) _ = FinishWatering(action);
        };
        action.Can.SetFrozenPreview(true);
        action.Can.Hide();
        // Only the first can uses the prepared/active names; later ones are numbered by pool
        // index.
        action.Can.Name = _wateringCans.Count == 0 ? "PreparedWateringCan" : "WateringCan" + _wateringCans.Count;
        _wateringCans.Add(action);
        return action;
    }

    /// <summary>
    /// The gold can targets every plant Session.IsWaterTarget accepts around the pointer. The plain
    /// can targets only the clicked slot's plant, and only if it can take water now. Plants already
    /// being watered are excluded, and no targets means nothing plays.
    /// </summary>
    private void PlayWatering(int slot, Vector2 position)
    {
        bool gold = Session.State.Upgrades.Contains(ZenGardenUpgrade.GoldWateringCan);
        ZenGardenState state = Session.State;
        string[] targets = state.Plants.Where(plant => plant.Garden == state.CurrentGarden
            && !_wateringTargets.Contains(plant.Id)
            && (gold ? Session.IsWaterTarget(plant, position) : plant.Slot == slot && state.CanCare(plant, ZenGardenTool.Water, Session.Now)))
            .Select(plant => plant.Id).ToArray();
        if (targets.Length == 0) return;
        long perf = TowerDefensePerfProfiler.Begin();
        // An idle can is reused, otherwise a new one is added. Completion is cleared so
        // FinishWatering starts a fresh commit.
        Watering action = _wateringCans.Find(entry => entry.Targets == null) ?? CreateWateringCan();
        action.Targets = targets;
        action.Completion = null;
        // Targets are reserved before the animation runs, so a second click during it cannot water
        // them again.
        _wateringTargets.UnionWith(targets);
        if (action == _wateringCans[0]) action.Can.Name = "CareEffect";
        // The gold can plays "WaterArea" at the pointer at full size; the plain can plays "Water"
        // 32 px right of the slot at 0.8 scale.
        action.Can.Position = gold ? position : Board.SlotPosition(slot) + new Vector2(32, 0);
        action.Can.Scale = Vector2.One * (gold ? 1 : .8f);
        action.Can.SetAnimation(gold ? "WaterArea" : "Water", false, 0);
        action.Can.SetFrozenPreview(false);
        action.Can.Show();
        PlayCareSound(ZenGardenTool.Water);
        TowerDefensePerfProfiler.End("zenGarden.care.effect", perf, 0);
    }

    /// <summary>
    /// ??= makes the animation end and CompleteCare share a single commit for this can.
    /// </summary>
    private Task<bool> FinishWatering(Watering action) => action.Completion ??= CommitWatering(action);

    /// <summary>
    /// The can is put at rest before saving. The finally block releases the reserved targets and
    /// marks the can idle even if the save fails or throws.
    /// </summary>
    private async Task<bool> CommitWatering(Watering action)
    {
        action.Can.SetFrozenPreview(true);
        action.Can.Hide();
        if (action == _wateringCans[0]) action.Can.Name = "PreparedWateringCan";
        try
        {
            while (Session.IsSaving) await Session.PendingSave;
            bool saved = await Session.WaterPlants(action.Targets);
            // The screen may have closed while the save ran, so feedback and Refresh are skipped
            // then.
            if (IsInstanceValid(this) && IsInsideTree())
            {
                if (!saved) BroadCastManager.Instance.BroadCastFloatCreate(Session.Message, Colors.OrangeRed);
                Refresh();
            }
            return saved;
        }
        finally
        {
            _wateringTargets.ExceptWith(action.Targets);
            action.Targets = null;
        }
    }

    /// <summary>
    /// Commits every busy can together; the result is true only if all succeed, and true when none
    /// are busy.
    /// </summary>
    private async Task<bool> FinishAllWatering()
        => (await Task.WhenAll(_wateringCans.Where(action => action.Targets != null).Select(FinishWatering))).All(success => success);

    /// <summary>
    /// One pooled watering can. Null Targets means the can is idle, and Completion holds the commit
    /// task its callers share.
    /// </summary>
    private sealed class Watering
    {
        public AdobeAnimateSprite Can;
        public string[] Targets;
        public Task<bool> Completion;
    }
}
