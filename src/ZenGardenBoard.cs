/*
 * Draws the zen garden board from a ZenGardenSession: one slot-button layer per garden kind, a
 * plant visual and need bubble per plant, and pooled buttons for dropped coins. Initialize builds
 * every garden once through Rebuild. After that, Rebuild compares the session's plants with cached
 * snapshots and creates, moves, hides or rebuilds visuals to match. Refresh updates coins, need
 * bubbles and plant effects, and skips any plant whose state has not changed. Fields such as
 * _garden, _views and Slots always point at the active garden's collections. Each seedling gets an
 * age-1 visual built ahead of time, so that GrowPlant can swap it in with a tween.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using PlantsVsZombies.Gameplay.Economy;

public partial class ZenGardenBoard : Control
{
	/// <summary>
	/// Read-only view of the coin buttons, keyed by drop id. It holds only coins that are currently
	/// shown. Entries are removed when a coin is collected or when its drop stops being visible.
	/// </summary>
	public IReadOnlyDictionary<string, Button> CoinButtons => _coinButtons;
	private readonly Dictionary<string, Button> _coinButtons = new();
	private readonly Dictionary<string, CoinView> _activeCoins = new();
	/// <summary>
	/// Idle coin views per coin value. PrepareCoins creates only the keys 10, 50 and 1000, and both
	/// RefreshCoins and ReturnCoin index this map by coin value, so every drop value must be one of
	/// those keys.
	/// </summary>
	private readonly Dictionary<int, Stack<CoinView>> _coinPool = new();
	/// <summary>
	/// Scratch set that RefreshCoins refills on each pass. Any active coin not in it afterwards is
	/// returned to the pool.
	/// </summary>
	private readonly HashSet<string> _visibleCoins = new();
	/// <summary>
	/// A reusable coin button with its sprite. An empty Id means the view is pooled or is flying
	/// off after collection, and the hover brightening checks for that.
	/// </summary>
	private sealed class CoinView
	{
		public int Value;
		public Button Button;
		public AdobeAnimateSprite Sprite;
		public Tween Motion;
		public string Id = "";
	}
	/// <summary>
	/// The guard stops repeated Initialize calls from growing the pool. It pre-creates 32 views
	/// each for values 10 and 50 and 4 for value 1000, and each one is parked through ReturnCoin so
	/// it starts hidden and disabled.
	/// </summary>
	private void PrepareCoins()
	{
		if (_coinPool.Count > 0) return;
		foreach (var value in new[] { 10, 50, 1000 })
		{
			_coinPool[value] = new Stack<CoinView>();
			for (var i = 0; i < (value == 1000 ? 4 : 32); i++) ReturnCoin(CreateCoin(value));
		}
	}
	private CoinView CreateCoin(int value)
	{
		var view = new CoinView
		{
			Value = value,
			Button = new Button { Size = new Vector2(34, 34), FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand, ZIndex = 15 }
		};
		// Empty styleboxes remove the default button look, so only the animated sprite is visible.
		foreach (var state in new[] { "normal", "hover", "pressed", "focus" })
			view.Button.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
		// The lambda reads view.Id when the button is pressed, so a reused view reports the drop
		// it currently shows.
		view.Button.Pressed += () => CoinPressed?.Invoke(view.Id);
		AddChild(view.Button);
		// Value 50 maps to gold, 1000 to diamond, and every other value to silver.
		var name = value == 50 ? "Gold/CoinGold" : value == 1000 ? "Diamond/Diamond" : "Silver/CoinSilver";
		// The sprite is placed at (17, 17), the centre of the 34×34 button.
		view.Sprite = ZenGardenAnimation.CreateEffect($"res://Asset/Anime/Effect/Coin/{name}.tscn", "Idle", view.Button, this, new Vector2(17, 17), .65f);
		view.Sprite.Name = "CoinAnimation";
		view.Button.MouseEntered += () => { if (view.Id.Length > 0) ZenGardenAnimation.SetBrightness(view.Sprite, .3f); };
		view.Button.MouseExited += () => ZenGardenAnimation.SetBrightness(view.Sprite, 0);
		return view;
	}
	/// <summary>
	/// Kills the running tween first, so a fly-in or collection motion can no longer move a pooled
	/// button. Then it resets the name, hides the button, stops processing, freezes the sprite and
	/// removes the hover brightness. PlayCoinCollection also calls this from its tween callback.
	/// </summary>
	private void ReturnCoin(CoinView view)
	{
		view.Motion?.Kill();
		view.Motion = null;
		view.Id = "";
		view.Button.Name = "PreparedCoin";
		view.Button.Hide();
		view.Button.ProcessMode = ProcessModeEnum.Disabled;
		view.Sprite.Name = "CoinAnimation";
		view.Sprite.SetFrozenPreview(true);
		ZenGardenAnimation.SetBrightness(view.Sprite, 0);
		_coinPool[view.Value].Push(view);
	}
	/// <summary>
	/// Shows only drops in the current garden whose ExpiresAt is still after Now. New drops take a
	/// pooled view, or create one when the pool for that value is empty. Views whose drops are gone
	/// go back to the pool.
	/// </summary>
	private void RefreshCoins()
	{
		if (_session is null) return;
		var now = _session.Now;
		_visibleCoins.Clear();
		foreach (var coin in _session.State.Drops)
		{
			if (coin.Garden != _session.State.CurrentGarden || coin.ExpiresAt <= now) continue;
			_visibleCoins.Add(coin.Id);
			if (!_activeCoins.TryGetValue(coin.Id, out var view))
			{
				view = _coinPool[coin.Value].Count > 0 ? _coinPool[coin.Value].Pop() : CreateCoin(coin.Value);
				view.Id = coin.Id;
				var button = view.Button;
				// CoinPosition gives the coin's centre, and subtracting half the button size turns
				// it into the top-left corner.
				var target = CoinPosition(coin) - new Vector2(17, 17);
				button.Name = "Coin_" + coin.Id;
				// The coin starts at the slot origin plus (40, 40) and flies from there to its
				// landing point.
				var start = GetSlotOrigin(coin.Garden, coin.Slot) + new Vector2(40, 40) - new Vector2(17, 17);
				button.Position = start;
				button.ZIndex = 15;
				button.MouseFilter = MouseFilterEnum.Stop;
				button.ProcessMode = ProcessModeEnum.Inherit;
				button.Show();
				view.Sprite.SetFrozenPreview(false);
				view.Motion = button.CreateTween();
				// The coin moves in a straight line plus an upward arc of 192·t·(1−t). The arc
				// peaks at t = 0.5, where it is 48 px above the line, and is 0 at both ends.
				view.Motion.TweenMethod(Callable.From<float>(t => button.Position = start.Lerp(target, t) + Vector2.Up * (192 * t * (1 - t))), 0f, 1f, .6f);
				// No sounds play during Initialize, so rebuilding every garden does not play spawn
				// sounds for drops that already exist.
				if (!_initializing)
				{
					AudioManager.Instance.AudioPlay("GardenRewardSpawn", AudioManagerEnum.TYPE.SFX);
					if (coin.Value == 1000) AudioManager.Instance.AudioPlay("GardenChime", AudioManagerEnum.TYPE.SFX);
					// The callback is appended after the arc, so CoinFall plays when the coin
					// lands and before the bounce.
					if (coin.Value == 50) view.Motion.TweenCallback(Callable.From(() => AudioManager.Instance.AudioPlay("CoinFall", AudioManagerEnum.TYPE.SFX)));
				}
				// A small bounce: up 6 px in 0.07 s, then back down in 0.09 s. The tweens in this
				// sequence run one after another.
				view.Motion.TweenProperty(button, "position:y", target.Y - 6, .07f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
				view.Motion.TweenProperty(button, "position:y", target.Y, .09f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
				// These Add calls cannot hit a duplicate id, because this branch runs only when
				// the id is not in _activeCoins.
				_activeCoins.Add(coin.Id, view);
				_coinButtons.Add(coin.Id, button);
			}
			// Blinks in the last 5 units of Now. For example, with ExpiresAt 20: at now 16 the
			// remaining time is 4 and now is even, so alpha is 0.4; at now 17 alpha is 1.
			view.Button.Modulate = new Color(1, 1, 1, coin.ExpiresAt - now <= 5 && now % 2 == 0 ? .4f : 1);
		}
		// ToArray copies the keys first, because removing entries from a dictionary while
		// enumerating it throws.
		foreach (var id in _activeCoins.Keys.Where(id => !_visibleCoins.Contains(id)).ToArray())
		{
			ReturnCoin(_activeCoins[id]);
			_activeCoins.Remove(id);
			_coinButtons.Remove(id);
		}
	}
	public void PlayCoinCollection(string id)
	{
		// Removing the coin from both maps right away stops a later RefreshCoins from treating it
		// as active or returning it to the pool a second time. An unknown id does nothing.
		if (!_activeCoins.Remove(id, out var view)) return;
		_coinButtons.Remove(id);
		view.Id = "";
		// The cleared Id and the Ignore mouse filter stop hover effects and repeat clicks while
		// the coin flies to (11, 558). The coin goes back to the pool when the tween ends.
		view.Button.MouseFilter = MouseFilterEnum.Ignore;
		view.Button.Modulate = Colors.White;
		view.Button.ZIndex = 20;
		view.Sprite.Name = "CollectedCoin";
		ZenGardenAnimation.SetBrightness(view.Sprite, 0);
		view.Motion?.Kill();
		view.Motion = view.Button.CreateTween();
		view.Motion.TweenProperty(view.Button, "position", new Vector2(11, 558), .45f).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
		view.Motion.TweenCallback(Callable.From(() => ReturnCoin(view)));
	}
	/// <summary>
	/// Centre of a landed coin, just below the 85-px-tall slot. For example, a Greenhouse slot 0
	/// coin with no offset lands at (73 + 40, 73 + 86) = (113, 159).
	/// </summary>
	public static Vector2 CoinPosition(ZenGardenCoin coin) => GetSlotOrigin(coin.Garden, coin.Slot) + new Vector2(40 + coin.OffsetX, 86 + coin.OffsetY);
	/// <summary>
	/// True once the coin's fly-in tween, both arc and bounce, has stopped running.
	/// </summary>
	internal bool IsCoinOnGround(string id) => _activeCoins.TryGetValue(id, out var view) && !view.Motion.IsRunning();
	/// <summary>
	/// Top-left corners of the slots: 32 Greenhouse slots in four rows of eight, then 8 each for
	/// Mushroom and Aquarium. GetSlotOrigin uses the Aquarium table for any kind that is not
	/// Greenhouse or Mushroom.
	/// </summary>
	private static readonly Vector2[] GreenhousePositions =
	{
		new(73, 73), new(155, 71), new(239, 68), new(321, 73), new(406, 71), new(484, 67), new(566, 70), new(648, 72),
		new(67, 168), new(150, 165), new(232, 170), new(314, 175), new(416, 173), new(497, 170), new(578, 164), new(660, 168),
		new(41, 268), new(130, 266), new(219, 260), new(310, 266), new(416, 267), new(504, 261), new(594, 265), new(684, 269),
		new(37, 371), new(124, 369), new(211, 368), new(302, 369), new(425, 375), new(512, 368), new(602, 365), new(691, 368)
	};
	private static readonly Vector2[] MushroomPositions =
		{ new(110, 441), new(237, 360), new(298, 458), new(355, 296), new(387, 203), new(460, 385), new(486, 478), new(552, 283) };
	private static readonly Vector2[] AquariumPositions =
		{ new(113, 185), new(306, 120), new(356, 270), new(622, 120), new(669, 270), new(122, 355), new(365, 458), new(504, 417) };

	public event Action<int> SlotPressed;
	public event Action<string> CoinPressed;
	public event Action<ZenGardenKind> GardenChanged;

	private ZenGardenSession _session;
	private Control _content;
	private GardenView _garden;
	/// <summary>
	/// Per-garden cache. Plants holds snapshot copies that Rebuild compares against. States and
	/// Brightness hold the last values applied, so unchanged plants are skipped. Adults and
	/// AdultPreparation hold a seedling's prepared age-1 visual, or the task still building it.
	/// </summary>
	private sealed class GardenView
	{
		public Control Root;
		public readonly List<Button> Slots = new();
		public readonly Dictionary<string, (TextureRect Bubble, TextureRect Icon, AdobeAnimateSprite Sprite, Control Visual)> Views = new();
		public readonly Dictionary<string, ZenGardenPlant> Plants = new();
		public readonly Dictionary<string, (ZenGardenNeed Need, bool Happy, bool Sleep, bool Wet, bool Chocolate)> States = new();
		public readonly Dictionary<string, float> Brightness = new();
		public readonly Dictionary<string, (AdobeAnimateSprite Sprite, Control Visual)> Adults = new();
		public readonly Dictionary<string, Task> AdultPreparation = new();
	}
	private readonly Dictionary<ZenGardenKind, GardenView> _gardens = new();
	/// <summary>
	/// Rebuild swaps Slots and _views to the active garden's collections.
	/// </summary>
	public List<Button> Slots { get; private set; } = new();
	private Dictionary<string, (TextureRect Bubble, TextureRect Icon, AdobeAnimateSprite Sprite, Control Visual)> _views = new();
	private Texture2D[] _needTextures;
	private Texture2D _waterTexture;
	private bool _initializing;
	private int _hoveredSlot = -1;
	private string _heldId = "";
	/// <summary>
	/// The visual lent to ShowCarriedPlant, together with the parent it must go back to.
	/// </summary>
	private Control _carriedVisual;
	private Control _carriedParent;
	private readonly Dictionary<string, Tween> _growthTweens = new();
	/// <summary>
	/// Lets only one preparation task (a purchased plant or an adult visual) run at a time across
	/// frames.
	/// </summary>
	private readonly System.Threading.SemaphoreSlim _preparationGate = new(1, 1);
	/// <summary>
	/// Setting each garden as current in turn makes Rebuild build and switch to it, so
	/// GardenChanged can fire for several kinds here. The selected garden is then restored and
	/// rebuilt so it ends up active.
	/// </summary>
	public void Initialize(ZenGardenSession session)
	{
		_initializing = true;
		_session = session;
		PrepareCoins();
		Size = new Vector2(800, 600);
		MouseFilter = MouseFilterEnum.Stop;
		if (_needTextures is null)
		{
			var icons = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/NeedIcons.png");
			// Splits the atlas into three 30×30 icons at x = 0, 30 and 60. Refresh indexes them as
			// fertilizer 0, spray 1 and music 2.
			_needTextures = Enumerable.Range(0, 3).Select(index => new AtlasTexture { Atlas = icons, Region = new Rect2(index * 30, 0, 30, 30) }).ToArray();
			_waterTexture = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/WaterDrop.png");
		}
		var selected = _session.State.CurrentGarden;
		foreach (var garden in new[] { ZenGardenKind.Greenhouse, ZenGardenKind.Mushroom, ZenGardenKind.Aquarium, ZenGardenKind.WisdomTree })
		{
			_session.State.CurrentGarden = garden;
			Rebuild();
		}
		_session.State.CurrentGarden = selected;
		Rebuild();
		_initializing = false;
	}
	public Vector2 SlotPosition(int slot) => GetSlotOrigin(_session.State.CurrentGarden, slot);
	public static Vector2 GetSlotOrigin(ZenGardenKind garden, int slot) => (garden == ZenGardenKind.Greenhouse ? GreenhousePositions : garden == ZenGardenKind.Mushroom ? MushroomPositions : AquariumPositions)[slot];

	/// <summary>
	/// Creates the GardenView the first time a garden is visited, with one slot button per unit of
	/// Capacity. When the active garden changes, it deactivates the old one, repoints the shared
	/// fields and clears hover and held state. Then it brings each cached plant visual in line with
	/// the session and adds visuals for new plants.
	/// </summary>
	public void Rebuild()
	{
		var profileStarted = TowerDefensePerfProfiler.Begin();
		var garden = _session.State.CurrentGarden;
		if (!_gardens.TryGetValue(garden, out var gardenView))
		{
			gardenView = new GardenView { Root = new Control { Size = Size, MouseFilter = MouseFilterEnum.Ignore } };
			AddChild(gardenView.Root);
			// Index 0 keeps the garden root first among the board's children, so it draws beneath
			// them.
			MoveChild(gardenView.Root, 0);
			for (var index = 0; index < ZenGardenState.Capacity(garden); index++)
			{
				// A copy is needed because the C# for-loop variable is shared, so every handler
				// would otherwise see its final value.
				var captured = index;
				var slot = new Button { Name = "Slot" + index, Position = GetSlotOrigin(garden, index), Size = new Vector2(80, 85), FocusMode = FocusModeEnum.None, MouseDefaultCursorShape = CursorShape.PointingHand };
				foreach (var state in new[] { "normal", "hover", "pressed", "focus" }) slot.AddThemeStyleboxOverride(state, new StyleBoxEmpty());
				slot.Pressed += () => SlotPressed?.Invoke(captured);
				slot.MouseEntered += () => UpdateHover(captured);
				slot.MouseExited += () => UpdateHover(-1);
				gardenView.Root.AddChild(slot);
				gardenView.Slots.Add(slot);
			}
			_gardens.Add(garden, gardenView);
		}
		var visibilityStarted = TowerDefensePerfProfiler.Begin();
		if (!ReferenceEquals(_garden, gardenView))
		{
			if (_garden is not null) SetGardenActive(_garden, false);
			_garden = gardenView;
			_content = gardenView.Root;
			Slots = gardenView.Slots;
			_views = gardenView.Views;
			SetGardenActive(gardenView, true);
			_hoveredSlot = -1;
			_heldId = "";
			GardenChanged?.Invoke(garden);
		}
		TowerDefensePerfProfiler.End("zenGarden.board.visibility", visibilityStarted);
		// ToDictionary throws if two plants in this garden share an id.
		var desired = _session.State.Plants.Where(plant => plant.Garden == garden).ToDictionary(plant => plant.Id);
		// A snapshot, because the loop removes entries from _views.
		var existingIds = _views.Keys.ToArray();
		foreach (var id in existingIds)
		{
			var current = gardenView.Plants[id];
			if (!desired.ContainsKey(id) && _session.State.Plants.Exists(entry => entry.Id == id && entry.Garden == ZenGardenKind.Wheelbarrow))
			{
				var unpackedView = _views[id];
				if (!ReferenceEquals(unpackedView.Visual, _carriedVisual)) unpackedView.Visual.Hide();
				unpackedView.Bubble.Hide();
			}
			else if (!desired.TryGetValue(id, out var next) || current.Age != next.Age || current.Packet != next.Packet || current.Habitat != next.Habitat || current.FacingLeft != next.FacingLeft)
			{
				// The plant is gone, or its age, packet, habitat or facing changed. The whole
				// view, its cache entries and any prepared adult are discarded, and the loop that
				// follows recreates it. RemoveChild takes the nodes out of the tree at once
				// instead of waiting for QueueFree.
				var oldView = _views[id];
				oldView.Visual.GetParent().RemoveChild(oldView.Visual);
				oldView.Bubble.GetParent().RemoveChild(oldView.Bubble);
				oldView.Visual.QueueFree();
				oldView.Bubble.QueueFree();
				_views.Remove(id);
				gardenView.Plants.Remove(id);
				gardenView.AdultPreparation.Remove(id);
				gardenView.States.Remove(id);
				gardenView.Brightness.Remove(id);
				if (gardenView.Adults.Remove(id, out var retired))
				{
					retired.Visual.GetParent().RemoveChild(retired.Visual);
					retired.Visual.QueueFree();
				}
			}
			else
			{
				// Same plant, but moved, reparented or hidden. The visual, bubble and prepared
				// adult move to the new slot with their transform reset. States is cleared so
				// Refresh re-applies the bubble, and the snapshot's Slot is updated.
				var updatedView = _views[id];
				if (current.Slot != next.Slot || updatedView.Visual.GetParent() != Slots[next.Slot] || !updatedView.Visual.Visible)
				{
					if (updatedView.Visual.GetParent() != Slots[next.Slot]) updatedView.Visual.Reparent(Slots[next.Slot], false);
					updatedView.Visual.Scale = Vector2.One;
					updatedView.Visual.Position = Vector2.Zero;
					updatedView.Visual.Show();
					if (updatedView.Bubble.GetParent() != Slots[next.Slot]) updatedView.Bubble.Reparent(Slots[next.Slot], false);
					gardenView.States.Remove(id);
					if (ReferenceEquals(updatedView.Visual, _carriedVisual))
					{
						_carriedVisual = null;
						_carriedParent = null;
					}
					if (gardenView.Adults.TryGetValue(id, out var adult) && adult.Visual.GetParent() != Slots[next.Slot])
						adult.Visual.Reparent(Slots[next.Slot], false);
					current.Slot = next.Slot;
				}
			}
		}
		foreach (var plant in desired.Values)
		{
			if (_views.ContainsKey(plant.Id)) continue;
			AddPlant(plant, gardenView);
			gardenView.Plants[plant.Id] = plant.Copy();
		}
		// Clears the held plant and re-applies hover brightness to the new set of visuals.
		Highlight("");
		Refresh();
		TowerDefensePerfProfiler.End("zenGarden.board.rebuild", profileStarted);
	}
	/// <summary>
	/// An inactive garden is hidden, ignores the mouse throughout its subtree and stops processing.
	/// </summary>
	private static void SetGardenActive(GardenView garden, bool active)
	{
		garden.Root.Visible = active;
		garden.Root.MouseBehaviorRecursive = active ? Control.MouseBehaviorRecursiveEnum.Inherited : Control.MouseBehaviorRecursiveEnum.Disabled;
		garden.Root.ProcessMode = active ? ProcessModeEnum.Inherit : ProcessModeEnum.Disabled;
	}
	public bool ShowCarriedPlant(ZenGardenPlant plant, Control preview)
	{
		// Works only for Greenhouse plants whose cached visual has the same age as the plant being
		// carried.
		if (!_gardens.TryGetValue(ZenGardenKind.Greenhouse, out var greenhouse)) return false;
		if (!greenhouse.Views.TryGetValue(plant.Id, out var view) || greenhouse.Plants[plant.Id].Age != plant.Age) return false;
		_carriedVisual = view.Visual;
		_carriedParent = (Control)view.Visual.GetParent();
		view.Visual.Reparent(preview, false);
		var sprite = view.Visual.GetNode<AdobeAnimateSprite>("GardenPot");
		// Undoes the pot sprite's scale and offset so the pot sits at the preview origin at its
		// native size. For example, scale 0.8 and position (40, 60) give a visual scale of 1.25
		// and a position of (−50, −75).
		view.Visual.Scale = Vector2.One / sprite.Scale;
		view.Visual.Position = -sprite.Position * view.Visual.Scale;
		view.Visual.Show();
		return true;
	}
	public void ReleaseCarriedPlant()
	{
		// IsInstanceValid is also false for null, so calling this with nothing carried does
		// nothing. The visual goes back hidden, and Rebuild's move branch shows it again.
		if (!GodotObject.IsInstanceValid(_carriedVisual)) return;
		_carriedVisual.Reparent(_carriedParent, false);
		_carriedVisual.Scale = Vector2.One;
		_carriedVisual.Position = Vector2.Zero;
		_carriedVisual.Hide();
		_carriedVisual = null;
		_carriedParent = null;
	}
	public static TextureRect Picture(string file, Vector2 position, Vector2 size) =>
		new() { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/" + file), Position = position, Size = size, MouseFilter = MouseFilterEnum.Ignore };
	/// <summary>
	/// For a seedling (Age 0) it also builds an age-1 visual. During Initialize this is done at
	/// once and hidden. Otherwise it is queued as a task, with the seed visual kept so the task can
	/// tell whether it is still wanted.
	/// </summary>
	private void AddPlant(ZenGardenPlant plant, GardenView garden)
	{
		var parent = garden.Slots[plant.Slot];
		var (sprite, visual) = CreatePlantVisual(plant, parent);
		if (plant.Age == 0)
		{
			var adultPlant = plant.Copy();
			adultPlant.Age = 1;
			if (_initializing)
			{
				var adult = CreatePlantVisual(adultPlant, parent);
				adult.Visual.Name = "PreparedGrowth";
				adult.Visual.Hide();
				adult.Visual.ProcessMode = ProcessModeEnum.Disabled;
				garden.Adults[plant.Id] = adult;
			}
			else garden.AdultPreparation[plant.Id] = PrepareAdult(adultPlant, parent, garden, visual);
		}
		var bubble = Picture("NeedBubble.png", new Vector2(50, 0), new Vector2(50, 50));
		bubble.Name = "NeedBubble";
		bubble.ZIndex = 4;
		parent.AddChild(bubble);
		var icon = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Position = new Vector2(11, 7), Size = new Vector2(30, 30), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = MouseFilterEnum.Ignore };
		bubble.AddChild(icon);
		garden.Views.Add(plant.Id, (bubble, icon, sprite, visual));
	}
	/// <summary>
	/// Greenhouse plants get a potted sprite. Elsewhere, age 0 shows a sprout, and older plants
	/// scale 0.8 at age 1, 1.2 at age 2 and 1.6 above that. They are mirrored when facing left, and
	/// their base sits at (40, 70) in Mushroom and (40, 60) in other gardens.
	/// </summary>
	private (AdobeAnimateSprite Sprite, Control Visual) CreatePlantVisual(ZenGardenPlant plant, Control parent)
	{
		var startedProfile = TowerDefensePerfProfiler.Begin();
		var packet = _session.Catalog[plant.Packet];
		var visual = new Control { Name = "PlantVisual", Size = parent.Size, MouseFilter = MouseFilterEnum.Ignore };
		parent.AddChild(visual);
		AdobeAnimateSprite animation = null;
		if (plant.Garden == ZenGardenKind.Greenhouse) animation = ZenGardenAnimation.CreatePotted(packet, plant.Age, plant.IsAquatic, visual, this, new Vector2(40, 60), .8f, plant.FacingLeft);
		else if (plant.Age == 0)
		{
			animation = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/ZenGarden/Sprout/Sprout.tscn", "Idle", visual, this, new Vector2(40, 40), .8f);
			animation.Name = "GardenSprout";
		}
		else
		{
			var scale = plant.Age == 1 ? .8f : plant.Age == 2 ? 1.2f : 1.6f;
			animation = ZenGardenAnimation.Create(packet, visual, this, Vector2.Zero, scale);
			if (plant.FacingLeft) animation.Scale *= new Vector2(-1, 1);
			ZenGardenAnimation.AlignBase(animation, new Vector2(40, plant.Garden == ZenGardenKind.Mushroom ? 70 : 60));
		}
		AddPlantEffects(visual, plant);
		TowerDefensePerfProfiler.End("zenGarden.plant.visual", startedProfile);
		return (animation, visual);
	}
	/// <summary>
	/// Builds a state tuple for each visible plant. Tuple equality compares each member, so a plant
	/// whose need, happiness, sleep, wetness and chocolate are all unchanged is skipped.
	/// </summary>
	public void Refresh()
	{
		var startedProfile = TowerDefensePerfProfiler.Begin();
		RefreshCoins();
		var now = _session.Now;
		foreach (var plant in _session.State.Plants)
		{
			if (plant.Garden != _session.State.CurrentGarden || !_views.TryGetValue(plant.Id, out var view)) continue;
			var need = _session.State.Need(plant, now);
			var happy = ZenGardenState.IsHappy(plant, now);
			// Only grown, nocturnal Greenhouse plants sleep, and only while they are not happy.
			var sleeping = plant.Age > 0 && plant.IsNocturnal && plant.Garden == ZenGardenKind.Greenhouse && !happy;
			var wet = plant.LastWateredAt > 0 && need != ZenGardenNeed.Water && !sleeping;
			var chocolate = plant.ChocolateUntil > now;
			var state = (need, happy, sleeping, wet, chocolate);
			if (_garden.States.TryGetValue(plant.Id, out var previous) && previous == state) continue;
			_garden.States[plant.Id] = state;
			var index = need switch { ZenGardenNeed.Fertilizer => 0, ZenGardenNeed.Spray => 1, ZenGardenNeed.Music => 2, _ => -1 };
			// The bubble shows for water, fertilizer, spray or music needs. Water uses its own
			// texture in a smaller 17×25 rectangle.
			view.Bubble.Visible = index >= 0 || need == ZenGardenNeed.Water;
			if (need == ZenGardenNeed.Water)
			{
				view.Icon.Texture = _waterTexture;
				view.Icon.Position = new Vector2(17, 9);
				view.Icon.Size = new Vector2(17, 25);
			}
			if (index >= 0)
			{
				view.Icon.Texture = _needTextures[index];
				view.Icon.Position = new Vector2(index == 2 ? 10 : 11, 7);
				view.Icon.Size = new Vector2(30, 30);
			}
			if (view.Sprite is not null)
			{
				// Chocolate doubles animation speed. RefreshPlantEffects may then set it to 0 for
				// a sleeper with no Sleep clip.
				view.Sprite.timeScale = plant.ChocolateUntil > _session.Now ? 2 : 1;
				RefreshPlantEffects(plant, view.Sprite, view.Visual);
			}
		}
		TowerDefensePerfProfiler.End("zenGarden.board.refresh", startedProfile, _views.Count);
	}
	/// <summary>
	/// Brightens the held plant and the plant in the hovered slot by 0.3, and sets every other
	/// plant to 0.
	/// </summary>
	public void Highlight(string heldId)
	{
		_heldId = heldId;
		foreach (var plant in _session.State.Plants)
			if (plant.Garden == _session.State.CurrentGarden && _views.TryGetValue(plant.Id, out var view))
				SetPlantBrightness(plant.Id, view.Visual, plant.Id == _heldId || plant.Slot == _hoveredSlot ? .3f : 0);
	}
	private void SetPlantBrightness(string id, Control visual, float brightness)
	{
		// Skips a call when the cached brightness already matches.
		if (_garden.Brightness.TryGetValue(id, out var current) && current == brightness) return;
		_garden.Brightness[id] = brightness;
		ZenGardenAnimation.SetBrightness(visual, brightness);
	}
	private void UpdateHover(int slot)
	{
		_hoveredSlot = slot;
		Highlight(_heldId);
	}
	/// <summary>
	/// Brightens plants that IsWaterTarget reports for this position and that are not yet in
	/// wateringTargets.
	/// </summary>
	public void HighlightWaterArea(Vector2 position, IReadOnlySet<string> wateringTargets)
	{
		foreach (var plant in _session.State.Plants)
		{
			if (plant.Garden != _session.State.CurrentGarden || !_views.TryGetValue(plant.Id, out var view)) continue;
			var reachable = !wateringTargets.Contains(plant.Id) && _session.IsWaterTarget(plant, position);
			SetPlantBrightness(plant.Id, view.Visual, reachable ? 0.3f : 0);
		}
	}
	/// <summary>
	/// Adds an idle particle glow and a hidden SleepZ effect. Greenhouse pots also get a hidden
	/// wet-soil ellipse, 58 px wide and 12 px tall, made of 32 points, except for grown aquatic
	/// plants. The GetNode call requires the pot's PlantMount node path to exist.
	/// </summary>
	private void AddPlantEffects(Control visual, ZenGardenPlant plant)
	{
		var glow = new CpuParticles2D
		{
			Name = "HappyGlow",
			Position = new Vector2(40, 70),
			ZIndex = 0,
			Texture = GD.Load<Texture2D>("res://Asset/Texture/GUI/ZenGarden/HappySpark.png"),
			Amount = 16,
			Lifetime = .6f,
			Emitting = false,
			EmissionShape = CpuParticles2D.EmissionShapeEnum.Sphere,
			EmissionSphereRadius = 34,
			Direction = Vector2.Up,
			Spread = 75,
			Gravity = new Vector2(0, -18),
			InitialVelocityMin = 40,
			InitialVelocityMax = 70,
			ScaleAmountMin = .5f,
			ScaleAmountMax = .8f
		};
		// The ramp fades particles in from transparent to white by 0.3 of their life, then back to
		// transparent at the end.
		var ramp = new Gradient();
		ramp.SetColor(0, new Color(1, 1, 1, 0));
		ramp.AddPoint(.3f, Colors.White);
		ramp.SetColor(ramp.GetPointCount() - 1, new Color(1, 1, 1, 0));
		glow.ColorRamp = ramp;
		visual.AddChild(glow);
		visual.MoveChild(glow, 0);
		var sleepEffect = ZenGardenAnimation.CreateEffect("res://Asset/Anime/Effect/SleepZ/SleepZ.tscn", "Idle", visual, this, new Vector2(53, 18), .45f);
		sleepEffect.Name = "SleepZ";
		sleepEffect.ZIndex = 2;
		sleepEffect.Hide();
		if (plant.Garden != ZenGardenKind.Greenhouse || (plant.IsAquatic && plant.Age > 0)) return;
		var points = new Vector2[32];
		for (var i = 0; i < points.Length; i++) points[i] = new Vector2(Mathf.Cos(i * Mathf.Tau / points.Length) * 29, Mathf.Sin(i * Mathf.Tau / points.Length) * 6);
		var wetSoil = new Polygon2D { Name = "WetSoil", Polygon = points, Position = new Vector2(0, 32), Color = new Color(.13f, .07f, .02f, .38f), Visible = false };
		visual.GetNode<Marker2D>("GardenPot/PlantSlot/PlantMount").AddChild(wetSoil);
	}
	private void RefreshPlantEffects(ZenGardenPlant plant, AdobeAnimateSprite sprite, Control visual)
	{
		var happy = ZenGardenState.IsHappy(plant, _session.Now);
		visual.GetNode<CpuParticles2D>("HappyGlow").Emitting = happy;
		var sleeping = plant.Age > 0 && plant.IsNocturnal && plant.Garden == ZenGardenKind.Greenhouse && !happy;
		visual.GetNode<AdobeAnimateSprite>("SleepZ").Visible = sleeping;
		var idle = plant.Age == 0 ? "Idle" : _session.Catalog[plant.Packet].packetAnimeClip;
		var hasSleepClip = sprite.flashAnimeData.clips.ContainsKey("Sleep");
		// Uses the Sleep clip when the sprite has one. Otherwise it keeps the idle clip and
		// freezes it with timeScale 0.
		var clip = sleeping && hasSleepClip ? "Sleep" : idle;
		if (sprite.clip != clip) sprite.SetAnimation(clip);
		if (sleeping && !hasSleepClip) sprite.timeScale = 0;
		var wetSoil = visual.GetNodeOrNull<Polygon2D>("GardenPot/PlantSlot/PlantMount/WetSoil");
		// Shows wet soil when the plant has been watered at least once, does not currently need
		// water and is not sleeping.
		if (wetSoil is not null) wetSoil.Visible = plant.LastWateredAt > 0 && _session.State.Need(plant, _session.Now) != ZenGardenNeed.Water && !sleeping;
	}
	public async Task PreparePurchasedPlant(string id)
	{
		await _preparationGate.WaitAsync();
		try
		{
			// The board is checked before and after waiting a frame, because it may be freed or
			// removed in the meantime.
			if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			if (!GodotObject.IsInstanceValid(this) || !IsInsideTree()) return;
			var plant = _session.State.Plants.Find(entry => entry.Id == id);
			// Skips the plant if it no longer exists, its garden has not been built yet, or a view
			// was already made for it, for example by Rebuild.
			if (plant is null || !_gardens.TryGetValue(plant.Garden, out var garden) || garden.Views.ContainsKey(id)) return;
			var started = TowerDefensePerfProfiler.Begin();
			AddPlant(plant, garden);
			garden.Plants[id] = plant.Copy();
			TowerDefensePerfProfiler.End("zenGarden.prepare.purchased", started);
		}
		finally
		{
			_preparationGate.Release();
		}
	}

	/// <summary>
	/// The gate is released in finally, so a cancelled or failed preparation does not block later
	/// ones.
	/// </summary>
	private async Task PrepareAdult(ZenGardenPlant plant, Button parent, GardenView garden, Control seed)
	{
		await _preparationGate.WaitAsync();
		try
		{
			await PrepareAdultCore(plant, parent, garden, seed);
		}
		finally
		{
			_preparationGate.Release();
		}
	}
	/// <summary>
	/// Spreads the work over up to five frames: pot mount, sprite instantiation, definition cache,
	/// mounting and fitting, then attachment. After each frame it checks that the plant's view
	/// still uses this seed. If not, it frees what it has built so far.
	/// </summary>
	private async Task PrepareAdultCore(ZenGardenPlant plant, Button parent, GardenView garden, Control seed)
	{
		if (!GodotObject.IsInstanceValid(this) || !IsInsideTree() || !GodotObject.IsInstanceValid(parent)) return;
		var tree = GetTree();
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(parent) || !OwnsPreparation(garden, plant.Id, seed)) return;
		var started = TowerDefensePerfProfiler.Begin();
		var visual = new Control { Name = "PreparedGrowth", Size = parent.Size, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
		parent.AddChild(visual);
		(AdobeAnimateSprite Sprite, Marker2D Mount) mount = default;
		if (plant.Garden == ZenGardenKind.Greenhouse) mount = ZenGardenAnimation.CreatePottedMount(visual, this, new Vector2(40, 60), .8f, plant.IsAquatic);
		TowerDefensePerfProfiler.End("zenGarden.prepare.pot", started);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(visual)) return;
		if (!OwnsPreparation(garden, plant.Id, seed))
		{
			visual.QueueFree();
			return;
		}
		started = TowerDefensePerfProfiler.Begin();
		var packet = _session.Catalog[plant.Packet];
		var sprite = TowerDefenseManager.GetPacketSprite(packet);
		TowerDefensePerfProfiler.End("zenGarden.prepare.instantiate", started);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(visual) || !OwnsPreparation(garden, plant.Id, seed))
		{
			// The sprite is freed directly here; from the mount step onward only visual is freed.
			sprite.Free();
			if (GodotObject.IsInstanceValid(visual)) visual.QueueFree();
			return;
		}
		started = TowerDefensePerfProfiler.Begin();
		AdobeAnimateDefinitionCache.GetOrBuild(sprite.flashAnimeData);
		TowerDefensePerfProfiler.End("zenGarden.prepare.definition", started);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(visual) || !OwnsPreparation(garden, plant.Id, seed))
		{
			sprite.Free();
			if (GodotObject.IsInstanceValid(visual)) visual.QueueFree();
			return;
		}
		started = TowerDefensePerfProfiler.Begin();
		ZenGardenAnimation.MountPlantSprite(sprite, packet, visual, this, Vector2.Zero, plant.Garden == ZenGardenKind.Greenhouse ? 1 : .8f);
		if (plant.Garden == ZenGardenKind.Greenhouse) ZenGardenAnimation.FitPottedPlant(sprite, packet, 1, plant.IsAquatic, plant.FacingLeft);
		else
		{
			if (plant.FacingLeft) sprite.Scale *= new Vector2(-1, 1);
			ZenGardenAnimation.AlignBase(sprite, new Vector2(40, plant.Garden == ZenGardenKind.Mushroom ? 70 : 60));
		}
		sprite.ZIndex = 1;
		TowerDefensePerfProfiler.End("zenGarden.prepare.mount", started);
		await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
		if (!GodotObject.IsInstanceValid(visual)) return;
		if (!OwnsPreparation(garden, plant.Id, seed))
		{
			visual.QueueFree();
			return;
		}
		started = TowerDefensePerfProfiler.Begin();
		if (plant.Garden == ZenGardenKind.Greenhouse) ZenGardenAnimation.AttachPottedPlant(mount.Sprite, mount.Mount, sprite);
		AddPlantEffects(visual, plant);
		visual.ProcessMode = ProcessModeEnum.Disabled;
		// Reparents to the plant's current snapshot slot, because the plant may have moved while
		// the adult was being prepared.
		var slot = garden.Slots[garden.Plants[plant.Id].Slot];
		if (visual.GetParent() != slot) visual.Reparent(slot, false);
		garden.Adults[plant.Id] = (sprite, visual);
		garden.AdultPreparation.Remove(plant.Id);
		TowerDefensePerfProfiler.End("zenGarden.prepare.attach", started);
	}

	/// <summary>
	/// True only while the plant's current view is still the seed visual this preparation was
	/// started for.
	/// </summary>
	private static bool OwnsPreparation(GardenView garden, string id, Control seed) =>
		garden.Views.TryGetValue(id, out var view) && ReferenceEquals(view.Visual, seed);

	internal bool IsGrowing(string id) => _growthTweens.TryGetValue(id, out var tween) && tween.IsRunning();
	/// <summary>
	/// Waits for any pending adult preparation first. For a seedling, the prepared adult must
	/// already be in Adults at this point. The adult fades in, and the seed fades out and is then
	/// freed.
	/// </summary>
	public async Task GrowPlant(string id, int previousAge)
	{
		if (_garden.AdultPreparation.Remove(id, out var preparation)) await preparation;
		var startedProfile = TowerDefensePerfProfiler.Begin();
		var plant = _session.State.Plants.Find(entry => entry.Id == id);
		var view = _views[id];
		if (_growthTweens.Remove(id, out var replaced)) replaced.Kill();
		Control seed = null;
		if (previousAge == 0)
        {
			seed = view.Visual;
            seed.Name = "GrowingSprout";
            var adult = _garden.Adults[id];
            _garden.Adults.Remove(id);
            view = (view.Bubble, view.Icon, adult.Sprite, adult.Visual);
            view.Visual.Name = "PlantVisual";
            view.Visual.ProcessMode = ProcessModeEnum.Inherit;
            view.Visual.Modulate = new Color(1, 1, 1, 0);
            view.Visual.Show();
            _views[id] = view;
        }
		var follow = plant.Garden != ZenGardenKind.Greenhouse
			? (Node2D)view.Sprite
			: view.Visual.GetNode<RemoteTransform2D>("GardenPot/PlantSlot/PlantMount/PlantFollow");
		var mountPosition = plant.Garden == ZenGardenKind.Greenhouse ? new Vector2(0, 32) : new Vector2(40, plant.Garden == ZenGardenKind.Mushroom ? 70 : 60);
		// Growing from age 1 to 2 scales by (2 + 1) / (1 + 1) = 1.5. From a seedling the ratio is
		// 1, and the adult grows from 55% to full size.
		var scaleRatio = previousAge == 0 ? 1f : (plant.Age + 1f) / (previousAge + 1f);
		var targetScale = follow.Scale * scaleRatio;
		// Scales the offset around the mount point so the base stays in place. For example, mount
		// (40, 60), position (40, 20) and ratio 1.5 give (40, 0).
		var targetPosition = mountPosition + (follow.Position - mountPosition) * scaleRatio;
		if (previousAge == 0)
		{
			follow.Scale = targetScale * .55f;
			follow.Position = mountPosition + (targetPosition - mountPosition) * .55f;
		}
		var growth = view.Visual.CreateTween().SetParallel();
		growth.TweenProperty(follow, "scale", targetScale, .45f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		growth.TweenProperty(follow, "position", targetPosition, .45f).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
		if (seed is not null)
		{
			growth.TweenProperty(view.Visual, "modulate:a", 1f, .25f);
			growth.TweenProperty(seed, "modulate:a", 0f, .2f);
			growth.Chain().TweenCallback(Callable.From(seed.QueueFree));
		}
		// Chained after the parallel steps, so the entry is removed only when every part of the
		// growth has finished.
		growth.Chain().TweenCallback(Callable.From(() => _growthTweens.Remove(id)));
		_growthTweens[id] = growth;
		// The new snapshot stops the next Rebuild from rebuilding this plant. Clearing States and
		// Brightness makes Refresh and Highlight re-apply them to the new visual.
		_garden.Plants[id] = plant.Copy();
		_garden.States.Remove(id);
		_garden.Brightness.Remove(id);
		TowerDefensePerfProfiler.End("zenGarden.growth.begin", startedProfile);
	}
}
