/*
 * Hosts the battle scene inside a given SubViewport, rebuilds it from a SandboxScenario draft, and
 * steers it by pausing the tree, counting physics frames for single steps, and setting
 * Global.TimeScale. Edits are gated by CanEdit and the _busy flag. While in preparation, the edits
 * are written back into the draft so that a later rebuild restores them. _placements links each
 * live character to the placement that created or last edited it, and ReadCharacter merges that
 * record with the character's current state. InitializeAsync must run first, because it stores the
 * viewport and the scene that RebuildAsync uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// 在驱动正式战场节点的同时，抓取并校正可查询的逻辑状态。
/// </summary>
public partial class SandboxSession : Node
{
    /// <summary>
    /// Loaded once in InitializeAsync and instantiated again on every rebuild.
    /// </summary>
    internal const string BattleScenePath = "res://Scene/TowerDefesne/TowerDefenseNew/TowerDefenseControlNew.tscn";
    /// <summary>
    /// Entries are removed only by Delete or cleared by a rebuild or _ExitTree, so characters that
    /// die in battle keep their record until then.
    /// </summary>
    private readonly Dictionary<TowerDefenseCharacter, SandboxPlacement> _placements = new();
    private PackedScene _battleScene;
    private SubViewport _viewport;
    private TowerDefenseControlNew _battle;
    /// <summary>
    /// The opening layout that a rebuild restores; PlaceAsync and SetStacking modify it in place,
    /// while a successful rebuild or Capture replaces it.
    /// </summary>
    private SandboxScenario _draft = new();
    /// <summary>
    /// Set while a rebuild or placement is awaiting frames; CanEdit is false meanwhile, which
    /// blocks overlapping operations.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Zero means no step is pending; otherwise it is the physics frame number at which
    /// _PhysicsProcess pauses the tree.
    /// </summary>
    private ulong _stepFrame;
    private double _previousTimeScale;
    /// <summary>
    /// Set only after a rebuild succeeds; _ExitTree clears ObjectManager only in that case.
    /// </summary>
    private bool _initialized;

    public bool IsPreparing { get; private set; } = true;
    public bool IsBusy => _busy;
    public string Status { get; private set; } = "正在准备沙盒……";
    public double Speed { get; private set; } = 1;
    public string MapName => _draft.Map;
    public bool AllowStacking => _draft.AllowStacking;
    /// <summary>
    /// Null once the battle has been freed, or when its process is not the sandbox variant.
    /// </summary>
    public TowerDefenseBattleProcessSandbox Process => GodotObject.IsInstanceValid(_battle) ? _battle.process as TowerDefenseBattleProcessSandbox : null;
    public bool CanEdit => !_busy && IsInsideTree() && (Process?.IsReady ?? false) && !Global.IsMultiplayerMode;
    /// <summary>
    /// Returns a snapshot array, so callers can destroy characters while iterating over it.
    /// </summary>
    public IReadOnlyList<TowerDefenseCharacter> Characters => GodotObject.IsInstanceValid(_battle?.characterNode) ? _battle.characterNode.GetChildren().OfType<TowerDefenseCharacter>().ToArray() : Array.Empty<TowerDefenseCharacter>();
    public event Action Changed;

    public override void _Ready()
    {
        // Keeps this node processing while the tree is paused, because the battle itself is
        // Pausable.
        ProcessMode = ProcessModeEnum.Always;
        // The highest priority value runs last among physics callbacks, so a step's frame finishes
        // before the pause is applied.
        ProcessPhysicsPriority = int.MaxValue;
        _previousTimeScale = Global.TimeScale;
    }

    public override void _PhysicsProcess(double delta)
    {
        // Example: Step called when the counter reads 100 sets _stepFrame to 101; callbacks that
        // still see 100 return early, and the first one that sees 101 or more pauses the tree and
        // clears the request.
        if (_stepFrame == 0 || Engine.GetPhysicsFrames() < _stepFrame)
            return;
        _stepFrame = 0;
        GetTree().Paused = true;
        SetStatus("单步完成，模拟已暂停。");
    }

    /// <summary>
    /// 保持正式组件、视觉、模拟节点树都就绪后再接管控制。
    /// </summary>
    public async Task InitializeAsync(SubViewport viewport)
    {
        _viewport = viewport;
        _battleScene = GD.Load<PackedScene>(BattleScenePath);
        await ResourceManager.Instance.EnsureFullGameplayResourcesReadyAsync();
        // The session may have left the tree while resources were loading.
        if (!IsInsideTree())
            return;
        await RebuildAsync(_draft, false);
    }

    /// <summary>
    /// 替换正式战场实例；旧实例永远不接收模拟推进。
    /// </summary>
    public async Task<bool> RebuildAsync(SandboxScenario candidate, bool run)
    {
        // Any rejection returns false with a status message, and the current battle stays
        // untouched.
        if (_busy || Global.IsMultiplayerMode || !IsInsideTree() || !candidate.Validate(out _))
        {
            SetStatus("无法重建：请确认地图和布阵有效，并等待当前操作完成。");
            return false;
        }
        _busy = true;
        _stepFrame = 0;
        SetStatus("正在恢复布阵……");
        try
        {
            // The tree must be unpaused so the new Pausable battle can process until it reports
            // ready; the final pause state is set near the end of the method from run.
            GetTree().Paused = false;
            if (GodotObject.IsInstanceValid(_battle))
            {
                ObjectManager.Instance.Clear();
                _battle.Free();
                _battle = null;
            }
            _placements.Clear();
            // Waits one frame after freeing the old battle before building the new one.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree())
                return false;

            // Works on a copy, so a failed rebuild leaves _draft unchanged; the copy replaces
            // _draft only after every step succeeds.
            var next = candidate.Copy();
            var json = new Json();
            // The sandbox level config is reread on every rebuild, and its map name is overwritten
            // by the scenario's map.
            json.Parse(FileAccess.GetFileAsString("res://Asset/Config/Level/TowerDefense/Sandbox/Sandbox.json"));
            var config = new TowerDefenseLevelNewConfig { data = json };
            config.featureData["Map"]["MapName"] = next.Map;
            TowerDefenseManager.Instance.currentLevelConfig = config;
            Global.Instance.enterLevelMode = "Sandbox";
            _battle = _battleScene.Instantiate<TowerDefenseControlNew>();
            _battle.ProcessMode = ProcessModeEnum.Pausable;
            _viewport.AddChild(_battle);

            // Waits at most 30,000 ms (30 s), checking readiness once per frame.
            const ulong timeout = 30000;
            var deadline = Time.GetTicksMsec() + timeout;
            while (IsInsideTree() && Process?.IsReady != true && Time.GetTicksMsec() < deadline)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree())
                return false;
            // Exceptions reach the caller instead of a false result; the finally block still
            // resets _busy and raises Changed.
            if (Process?.IsReady != true)
                throw new InvalidOperationException("正式战场初始化超时。");

            FitCamera();
            // A placement that fails aborts the rebuild and leaves the partially filled battle in
            // place, with the old draft still kept.
            foreach (var placement in next.Characters)
                if (CreateCharacter(placement) == null)
                    throw new InvalidOperationException("无法放置角色：" + placement.Packet);
            // Two frames give the deferred per-character adjustments queued by CreateCharacter
            // time to run before the tree may be paused.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree())
                return false;
            _draft = next;
            _initialized = true;
            // With run false, the session stays in preparation with the tree paused; with run
            // true, the battle starts immediately.
            IsPreparing = !run;
            Global.TimeScale = Speed;
            GetTree().Paused = !run;
            SetStatus(run ? "已按保存的布阵重新开战。" : "布阵就绪：选择角色，再点击草坪放置。");
            return true;
        }
        finally
        {
            _busy = false;
            Changed?.Invoke();
        }
    }

    private void FitCamera()
    {
        var map = _battle.GetFeature<TowerDefenseBattleFeatureMap>("Map").config;
        var camera = _battle.GetFeature<TowerDefenseBattleFeatureCamera>("Camera").cameraControl;
        var node = camera.camera;
        node.AnchorMode = Camera2D.AnchorModeEnum.FixedTopLeft;
        // World size of the whole grid, found by multiplying cell size by cell count.
        var size = map.gridSize * map.gridNum;
        // Fits the grid plus a margin of 160 by 120 pixels into the viewport. Example: a 1280x720
        // viewport and a 900x500 grid give min(1280/1060, 720/620), which is about 1.16.
        var scale = Mathf.Min(_viewport.Size.X / (size.X + 160), _viewport.Size.Y / (size.Y + 120));
        node.PositionSmoothingEnabled = false;
        // Widens the camera limits so they never clamp the fitted position.
        node.LimitLeft = node.LimitTop = -100000;
        node.LimitRight = node.LimitBottom = 100000;
        node.Zoom = Vector2.One * scale;
        node.GlobalPosition = map.gridBeginPos + size * .5f;
        node.ForceUpdateScroll();
        // Turns off the camera's own input handling, so the view stays fixed.
        camera.SetProcessInput(false);
        camera.SetProcessUnhandledInput(false);
    }

    private TowerDefenseCharacter CreateCharacter(SandboxPlacement placement)
    {
        var packet = TowerDefenseManager.GetPacketConfig(placement.Packet).CreateSpawnRuntimeCopy();
        var zombie = packet.characterConfig is TowerDefenseZombieConfig;
        // Flips the packet when the requested facing differs from the default for its kind.
        // Example: a plant with Facing -1 is flipped, and a zombie with Facing -1 is not.
        packet.packetFlip = placement.Facing != (zombie ? -1 : 1);
        packet.overrideHypnoses = false;
        var character = packet.Plant(new Vector2I(placement.Column, placement.Row),
            false, true, default(EconomyAccountId), true, false, null);
        if (!GodotObject.IsInstanceValid(character))
            return null;
        // Team is set now and again in the deferred callback below, which also applies the health
        // scale, speed, auto attack and horizontal offset at the end of the frame.
        character.camp = (TowerDefenseEnum.CHARACTER_CAMP)placement.Team;
        // Stores a copy, so later changes to the caller's placement object do not alter the
        // record.
        _placements[character] = placement.Copy();
        Callable.From(() =>
        {
            // By the time the deferred call runs, the session or the character may already be
            // gone.
            if (!IsInsideTree() || !GodotObject.IsInstanceValid(character) || character.IsQueuedForDeletion())
                return;
            character.camp = (TowerDefenseEnum.CHARACTER_CAMP)placement.Team;
            character.instance.hitpointScale = placement.HealthScale;
            character.timeScaleInit = placement.ActionSpeed;
            character.timeScale = placement.ActionSpeed;
            var cannon = character.componentManager?.GetRuntime<CannonComponent>();
            if (cannon != null)
                cannon.autoAttack = placement.AutoAttack;
            // OffsetX shifts the character away from the cell's planting point; ReadCharacter
            // computes the same offset back.
            if (placement.OffsetX != 0)
                character.SetLogicalGlobalPosition(character.GetLogicalGlobalPosition() + new Vector2(placement.OffsetX, 0));
        }).CallDeferred();
        return character;
    }

    /// <summary>
    /// 按点击的棋盘格放置角色；布阵阶段同时形成后续重开的开局方案。
    /// </summary>
    public async Task<TowerDefenseCharacter> PlaceAsync(SandboxPlacement placement)
    {
        if (!CanEdit)
            return null;
        var map = _battle.GetFeature<TowerDefenseBattleFeatureMap>("Map").config;
        if (!placement.Validate(map, out var error))
        {
            SetStatus(error);
            return null;
        }
        // The 500-character limit counts only living characters.
        var alive = Characters.Where(IsAlive).ToArray();
        if (alive.Length >= 500)
        {
            SetStatus("已达到 500 个角色上限。");
            return null;
        }
        if (!AllowStacking)
        {
            var incomingConfig = TowerDefenseManager.GetPacketConfig(placement.Packet).characterConfig;
            // Without stacking, a placement is rejected if its cells overlap those of any living
            // character that is not allowed to share cells with it.
            var incomingCells = SandboxScenario.GetPlantingCells(incomingConfig, new Vector2I(placement.Column, placement.Row));
            foreach (var other in alive)
            {
                // The other character's cell is derived from its current logical position, not
                // from its recorded placement.
                var otherGrid = TowerDefenseManager.Instance.GetMapGridPosFromMouse(other.GetLogicalGlobalPosition());
                var sameTeam = SandboxScenario.CanSharePlantingCell(incomingConfig, placement.Team, other.config, (int)other.camp);
                if (!sameTeam && incomingCells.Overlaps(SandboxScenario.GetPlantingCells(other.config, otherGrid)))
                {
                    SetStatus("该格已有同层角色；底座与植物可正常共存，额外重叠请开启允许叠放。");
                    return null;
                }
            }
        }

        _busy = true;
        try
        {
            // CreateCharacter may return null; IsAlive(null) is false, so that case is reported as
            // an unplaceable character.
            var character = CreateCharacter(placement);
            // Waits one frame, so a character removed during its own setup is reported as a
            // failure.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree() || !IsAlive(character))
            {
                SetStatus("该角色无法放在此处，请检查场地或所需目标。");
                return null;
            }
            // Only placements made during preparation enter the draft; placements made mid-battle
            // affect the current fight only.
            if (IsPreparing)
                _draft.Characters.Add(placement.Copy());
            SetStatus("已放置" + (placement.Team == 0 ? "红队" : "蓝队") + "角色；可继续点击草坪。");
            return character;
        }
        finally
        {
            _busy = false;
            Changed?.Invoke();
        }
    }

    public void Start()
    {
        if (!CanEdit)
            return;
        IsPreparing = false;
        _stepFrame = 0;
        GetTree().Paused = false;
        SetStatus("交战中：可以继续放置和编辑，点击返回布阵可恢复开战方案。");
    }

    public void Pause()
    {
        if (!CanEdit)
            return;
        _stepFrame = 0;
        GetTree().Paused = true;
        SetStatus("模拟已暂停，可以检查或调整场上角色。");
    }

    public void Step()
    {
        // A step request that is still pending makes further Step calls no-ops.
        if (!CanEdit || _stepFrame != 0)
            return;
        IsPreparing = false;
        _stepFrame = Engine.GetPhysicsFrames() + 1;
        GetTree().Paused = false;
    }

    public void SetSpeed(double speed)
    {
        // Only finite speeds from 0.25 to 4 are accepted; anything else is ignored without a
        // status message.
        if (double.IsNaN(speed) || double.IsInfinity(speed) || speed < 0.25 || speed > 4)
            return;
        Speed = speed;
        Global.TimeScale = speed;
        Changed?.Invoke();
    }

    /// <summary>
    /// 以下一次正式重开作为规则生效点；不重放已经发生的过去。
    /// </summary>
    public bool SetStacking(bool enabled)
    {
        if (!CanEdit)
            return false;
        // The new flag is validated on a copy before the draft changes; characters already on the
        // field are not re-checked.
        var candidate = _draft.Copy();
        candidate.AllowStacking = enabled;
        if (!candidate.Validate(out var error))
        {
            SetStatus(error);
            return false;
        }
        _draft.AllowStacking = enabled;
        Changed?.Invoke();
        return true;
    }

    public SandboxScenario CopyDraft() => _draft.Copy();

    public SandboxPlacement ReadCharacter(TowerDefenseCharacter character)
    {
        // A character with no record starts from a placement that holds only its config name; the
        // remaining fields come from its live state.
        var placement = _placements.TryGetValue(character, out var record)
            ? record.Copy()
            : new SandboxPlacement { Packet = character.config.name };
        placement.Team = (int)character.camp;
        placement.Facing = GetFacing(character);
        placement.HealthScale = character.instance.hitpointScale;
        placement.ActionSpeed = character.timeScaleInit;
        // A character without a cannon reports true.
        placement.AutoAttack = character.componentManager?.GetRuntime<CannonComponent>()?.autoAttack ?? true;
        var grid = TowerDefenseManager.Instance.GetMapGridPosFromMouse(character.GetLogicalGlobalPosition());
        placement.Column = grid.X;
        placement.Row = grid.Y;
        // Example: a logical x of 530 in a cell whose planting point x is 500 gives an OffsetX of
        // 30, which CreateCharacter adds back.
        placement.OffsetX = character.GetLogicalGlobalPosition().X - TowerDefenseManager.GetMapCellPlantPos(grid).X;
        return placement;
    }

    public static int GetFacing(TowerDefenseCharacter character)
    {
        var configFacing = character is TowerDefenseZombie ? -1 : 1;
        var layoutFacing = character.transformPoint.GlobalTransform.X.X < 0 ? -1 : 1;
        // Example: a zombie whose transform's X.X is negative gives -1 × -1 = 1.
        return configFacing * layoutFacing;
    }

    public bool Capture()
    {
        if (!CanEdit)
            return false;
        var candidate = _draft.Copy();
        // Replaces the whole character list with the living characters, so dead ones drop out; the
        // stored health scale is used rather than current hit points.
        candidate.Characters.Clear();
        foreach (var character in Characters.Where(IsAlive))
            candidate.Characters.Add(ReadCharacter(character));
        if (!candidate.Validate(out var error))
        {
            SetStatus("未收录：" + error);
            return false;
        }
        _draft = candidate;
        SetStatus("当前场面已设为开战方案，重开时恢复完整生命。");
        return true;
    }

    public void Delete(TowerDefenseCharacter character)
    {
        if (!CanEdit || !IsAlive(character))
            return;
        _placements.Remove(character);
        // Both flags are set before Destroy is called.
        character.skipDestroySet = true;
        character.suppressDeathrattles = true;
        character.Destroy(true);
        // During preparation, the draft is recaptured so it matches the field after the deletion.
        if (IsPreparing)
            Capture();
        SetStatus("已删除选中角色。");
    }

    public bool Edit(TowerDefenseCharacter character, int team, int facing, double healthScale, double actionSpeed)
    {
        if (!CanEdit || !IsAlive(character))
            return false;
        // Builds and validates the edited placement from the current state before touching the
        // character, so an invalid edit changes nothing.
        var item = ReadCharacter(character);
        item.Team = team;
        item.Facing = facing;
        item.HealthScale = healthScale;
        item.ActionSpeed = actionSpeed;
        var map = _battle.GetFeature<TowerDefenseBattleFeatureMap>("Map").config;
        if (!item.Validate(map, out var error))
        {
            SetStatus(error);
            return false;
        }
        // Read before the team and scale change, so the comparison uses the facing the character
        // had before the edit.
        var oldFacing = ReadCharacter(character).Facing;

        character.camp = (TowerDefenseEnum.CHARACTER_CAMP)team;
        if (oldFacing != facing)
        {
            // 每次布局根变换只翻转一次；编辑方向只切换一次比例。
            character.Scale *= new Vector2(-1, 1);
            // The direction cache and the render transform are refreshed after the horizontal
            // flip.
            character.componentManager?.GetRuntime<GroundMoveComponent>()?.RefreshDirectionCache();
            character.sprite.NotifyAncestorTransformChangedForRender(false);
        }
        character.instance.hitpointScale = healthScale;
        character.timeScaleInit = actionSpeed;
        character.timeScale = actionSpeed;
        _placements[character] = item;
        if (IsPreparing)
            Capture();
        SetStatus("实例参数已应用。");
        return true;
    }

    public void SetAutomaticFire(TowerDefenseCharacter character, bool enabled)
    {
        // Applies only to a cannon component that has not been released.
        if (!CanEdit || !IsAlive(character) || character.componentManager?.GetRuntime<CannonComponent>() is not { IsReleased: false } cannon)
            return;
        cannon.autoAttack = enabled;
        if (IsPreparing)
            Capture();
        SetStatus(enabled ? "炮台会自动向敌对角色发射。" : "炮台已改为手动瞄准。");
    }

    /// <summary>
    /// 根据可读瞄准向量立即放置发射物；暂停时下一次物理帧或单步会自动推进炮弹。
    /// </summary>
    public bool FireAt(TowerDefenseCharacter character, Vector2 world)
    {
        if (!CanEdit || !IsAlive(character) || character.componentManager?.GetRuntime<CannonComponent>() is not { IsReleased: false } cannon)
        {
            SetStatus("请先检查并选中一门加农炮。");
            return false;
        }
        if (!cannon.CanFire())
        {
            SetStatus("炮台尚未就绪，请开始模拟或等待装填完成。");
            return false;
        }
        cannon.FireAt(world);
        SetStatus("已指定炮击位置；暂停时开始或单步即可推进发射。");
        // Returns true only when the cannon's canFire flag is false after the shot.
        return !cannon.canFire;
    }

    public bool Save(string path)
    {
        try
        {
            // Failures, including a failed open, are turned into a status message and a false
            // result; the saved content is the draft, not the live field.
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            if (file == null)
                throw new InvalidOperationException(FileAccess.GetOpenError().ToString());
            file.StoreString(_draft.ToJson());
            SetStatus("开战方案已保存：" + path);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("保存失败：" + ex.Message);
            return false;
        }
    }

    public async Task<bool> LoadAsync(string path)
    {
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        // Files larger than 1,048,576 bytes are refused, and so are files that cannot be opened.
        if (file == null || file.GetLength() > 1024 * 1024)
        {
            SetStatus("无法读取方案，文件不存在或超过 1 MB。");
            return false;
        }
        if (!SandboxScenario.TryRead(file.GetAsText(), out var scenario, out var error))
        {
            SetStatus(error);
            return false;
        }
        // A loaded scenario is rebuilt in preparation mode; if the rebuild fails, the previous
        // draft is kept.
        return await RebuildAsync(scenario, false);
    }

    public void SetStatus(string status)
    {
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>
    /// Besides a valid instance, the character must not be queued for deletion, marked destroyed or
    /// dead, and its instance must also be valid.
    /// </summary>
    public static bool IsAlive(TowerDefenseCharacter character) => GodotObject.IsInstanceValid(character) && !character.IsQueuedForDeletion() && !character.isDestroy && !character.die && GodotObject.IsInstanceValid(character.instance);

    public override void _ExitTree()
    {
        _stepFrame = 0;
        // Unpauses the tree, restores the time scale saved in _Ready, and drops all Changed
        // subscribers.
        GetTree().Paused = false;
        Global.TimeScale = _previousTimeScale;
        if (_initialized)
            ObjectManager.Instance?.Clear();
        _placements.Clear();
        Changed = null;
    }
}
