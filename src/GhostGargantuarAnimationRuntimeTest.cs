/*
 * Runs a scripted Godot scene that seeds resource tables, builds a minimal lawn with a 9 by 5
 * grid, adds two apple plants, plants one packet, then checks the zombies found under the
 * control's character node. _Ready drives every step in order, awaiting WaitFrames between steps
 * and calling Capture to save PNG snapshots at named stages. Each failed check increments
 * _failures, and the process exits with 0 only if that count stays zero; any exception exits with
 * 2.
 */
using Godot;
using System;
using System.Threading.Tasks;

public partial class GhostGargantuarAnimationRuntimeTest : Node
{
    private CubeBoxBloverControl _control;
    /// <summary>
    /// Counts failed checks; one failure is enough to make the exit code 2.
    /// </summary>
    private int _failures;

    public override async void _Ready()
    {
        try
        {
            // Sets the private load state to Ready by reflection, then registers only the packet
            // and scene entries this run needs.
            typeof(ResourceManager).GetField("_gameplayResourceLoadState", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(ResourceManager.Instance, GameplayResourceLoadState.Ready);
            ResourceManager.Instance.TOWERDEFENSE_PACKETS["PlantHypnoShroomGhost"] = GD.Load<TowerDefensePacketConfig>("res://Asset/Anime/Character/Plant/Diamond/HypnoShroomGhost/Packet/PlantHypnoShroomGhost.tres");
            ResourceManager.Instance.TOWERDEFENSE_CHARCATERS["PlantHypnoShroomGhost"] = GD.Load<PackedScene>("res://Asset/Anime/Character/Plant/Diamond/HypnoShroomGhost/Scene/TowerDefensePlantHypnoShroomGhost.tscn");
            ResourceManager.Instance.TOWERDEFENSE_PACKETS["ZombieFootballGargantuarBlack"] = GD.Load<TowerDefensePacketConfig>("res://Asset/Anime/Character/Zombie/Challenge/FootballGargantuar/Packet/Base/ZombieFootballGargantuarBlack.tres");
            ResourceManager.Instance.TOWERDEFENSE_CHARCATERS["ZombieFootballGargantuarBlack"] = GD.Load<PackedScene>("res://Asset/Anime/Character/Zombie/Challenge/FootballGargantuar/Scene/Black/TowerDefenseZombieFootballGargantuarBlack.tscn");
            AddChild(new Sprite2D { Texture = GD.Load<Texture2D>("res://Asset/Texture/TowerDefense/Background/TowerDefenseMap/Frontlawn/Frontlawn.jpg"), Centered = false, ZIndex = -100 });
            // The control is flagged initialised and running, but its physics processing is
            // switched off right after it joins the tree.
            _control = new CubeBoxBloverControl { isInit = true, isGameRunning = true, levelConfig = new TowerDefenseLevelConfig() };
            AddChild(_control);
            _control.SetPhysicsProcess(false);
            // Zombies are later collected from this node's direct children.
            _control.characterNode = new Node2D();
            _control.AddChild(_control.characterNode);
            var manager = TowerDefenseManager.Instance;
            manager.currentControl = _control;
            var mapConfig = new TowerDefenseMapConfig { isNight = false };
            // Copies the grid geometry to the manager so its grid values match the map built
            // below.
            manager.gridNum = mapConfig.gridNum;
            manager.gridSize = mapConfig.gridSize;
            manager.gridBeginPos = mapConfig.gridBeginPos;
            var map = new TowerDefenseBattleFeatureMap { config = mapConfig, mapConfig = mapConfig, control = _control };
            // The ground spans from gridBeginPos by gridSize times the cell counts; for example, a
            // size of (80,100) over 9 by 5 cells gives 720 by 500.
            map.groundRect = new Rect2(mapConfig.gridBeginPos, mapConfig.gridSize * new Vector2(mapConfig.gridNum.X, mapConfig.gridNum.Y));
            map.mapControl = new CubeBoxBloverMap { mapFeature = map };
            _control.AddChild(map.mapControl);
            _control.featureDictionary["Map"] = map;
            map.PlantGridInit();
            // Initialises 45 cells with 1-based columns 1 to 9 and rows 1 to 5, so the planting
            // cell (4,3) lies inside this range.
            for (int x = 1; x <= 9; ++x) for (int y = 1; y <= 5; ++y) map.GetPlantGridCell(new Vector2I(x, y)).Init(new TowerDefenseCellConfig());
            var rewind = GD.Load<PackedScene>("res://Asset/Anime/Character/Plant/Star/AppleGreen/Scene/TowerDefensePlantAppleGreen.tscn").Instantiate<TowerDefensePlantAppleGreen>();
            rewind.inGame = false;
            AddChild(rewind);
            rewind.RunApple();
            // Five frames pass before the second apple is created.
            await WaitFrames(5);
            var apple = GD.Load<PackedScene>("res://Asset/Anime/Character/Plant/Star/Apple/Scene/TowerDefensePlantApple.tscn").Instantiate<TowerDefensePlantApple>();
            apple.inGame = false;
            AddChild(apple);
            apple.RunApple();
            TowerDefenseManager.GetPacketConfig("PlantHypnoShroomGhost").Plant(new Vector2I(4, 3));
            await WaitFrames(120);
            var zombies = new System.Collections.Generic.List<TowerDefenseZombie>();
            foreach (Node child in _control.characterNode.GetChildren())
                if (child is TowerDefenseZombie zombie)
                    zombies.Add(zombie);
            // Exactly five zombies are required; any other count is recorded as a failure, but the
            // run continues.
            if (zombies.Count != 5)
                _failures++;
            await Capture("paused-birth");
            // Each apple gets isShovel set before Destroy(true); the two removals are five frames
            // apart, and ten more frames pass before the next capture.
            rewind.isShovel = true;
            rewind.Destroy(true);
            await WaitFrames(5);
            apple.isShovel = true;
            apple.Destroy(true);
            await WaitFrames(10);
            await Capture("walk-start");
            var frames = new System.Collections.Generic.HashSet<int>();
            // An empty list makes this index throw, which the catch turns into exit code 2.
            var first = zombies[0];
            float initialX = first.GlobalPosition.X;
            // Samples frameIndex once per waited frame for 60 frames; the set keeps only distinct
            // values.
            for (int frame = 0; frame < 60; ++frame)
            {
                frames.Add(first.sprite.frameIndex);
                await WaitFrames(1);
            }
            foreach (var zombie in zombies)
            {
                // The return value is ignored; any null along the chain leaves Enabled null, which
                // fails the check.
                zombie.sprite.TryBuildCrowdRenderState(out var state);
                var clock = state?.GpuGraphRootOwnerState?.GpuClock;
                GD.Print($"GHOST_GPU enabled={clock?.Enabled} fps={clock?.FramesPerSecond}");
                if (clock?.Enabled != true) _failures++;
                GD.Print($"GHOST_TRACE state={zombie.CurrentStateHandle?.StableId} clip={zombie.sprite.clip} frame={zombie.sprite.frameIndex} pause={zombie.sprite.pause} timeScale={zombie.sprite.timeScale} zombiePause={zombie.isPause} scale={zombie.transformPoint.Scale}");
            }
            // Fails with fewer than 10 distinct frames or when X has not strictly increased.
            if (frames.Count < 10 || first.GlobalPosition.X <= initialX) _failures++;
            await Capture("walk-end");
            GD.Print($"GHOST_ANIMATION_RESULT passed={_failures == 0} frames={frames.Count} movement={first.GlobalPosition.X - initialX} failures={_failures}");
            GetTree().Quit(_failures == 0 ? 0 : 2);
        }
        catch (Exception exception)
        {
            // Any exception, including a failed screenshot save, ends the run with code 2.
            GD.PushError(exception.ToString());
            GetTree().Quit(2);
        }
    }

    private async Task Capture(string stage)
    {
        // Waits for FramePostDraw so the viewport texture holds a finished frame.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // The target folder comes from the GHOST_CAPTURE_DIR environment variable, and each file
        // is named after its stage.
        var directory = OS.GetEnvironment("GHOST_CAPTURE_DIR");
        DirAccess.MakeDirRecursiveAbsolute(directory);
        using var image = GetViewport().GetTexture().GetImage();
        if (image.SavePng($"{directory}/{stage}.png") != Error.Ok) throw new InvalidOperationException("截图保存失败。");
    }

    private async Task WaitFrames(int count)
    {
        // Each counted frame awaits a process frame and then a physics frame.
        for (int frame = 0; frame < count; ++frame)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        }
    }
}
