using Godot;
using Godot.Collections;

/// <summary>
/// A lawn mower at the left end of a line: the first enemy to reach it starts it, and it runs to
/// the right edge crushing what it meets. The mower manager moves every mower in BatchUpdate.
/// </summary>
[Tool]
public partial class TowerDefenseMower : Node2D
{
    [Export] public MowerConfig config;
    [Export] public AdobeAnimateSprite sprite;
    [Export] public string runAnimeClips = "Run";
    [Export] public double speed = 300;
    /// <summary>Set on mowers drawn in an editor preview: they never run.</summary>
    [Export] public bool editorPreviewMode;

    public int line;
    public TowerDefenseEnum.CHARACTER_CAMP camp = TowerDefenseEnum.CHARACTER_CAMP.PLANT;
    public bool run;
    public bool isDestroy;
    public bool CachedEditorHint { get; private set; }
    private float? _portalExitRightEdge;

    public virtual bool CrushesHugeTargets => false;
    public bool CanTravelInWater => false;
    public bool IsHitBoxEnabled => !isDestroy && !editorPreviewMode && !CachedEditorHint;

    /// <summary>The mower's hit box: one cell wide, one line high, around its position.</summary>
    public Rect2 WorldHitRect
    {
        get
        {
            Vector2 size = TowerDefenseManager.Instance?.gridSize ?? new Vector2(80, 98);
            return new Rect2(GetLogicalGlobalPosition() - new Vector2(size.X * 0.5f, size.Y * 0.75f), size);
        }
    }

    public override void _Ready()
    {
        CachedEditorHint = Engine.IsEditorHint();
        if (CachedEditorHint || editorPreviewMode) return;
        AddToGroup("Mower");
        sprite ??= GetNodeOrNull<AdobeAnimateSprite>("%Sprite");
    }

    public Vector2 GetLogicalGlobalPosition() => GlobalPosition;

    public bool CheckDifferentCamp(TowerDefenseEnum.CHARACTER_CAMP otherCamp) => otherCamp != camp;

    public virtual bool CanCrushTarget(TowerDefenseCharacter character) =>
        GodotObject.IsInstanceValid(character) && !character.die && !character.isDestroy && character.IsHitBoxEnabled
        && (CrushesHugeTargets || character.instance.zombiePhysique is not (TowerDefenseEnum.ZOMBIE_PHYSIQUE.HUGE or TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS));

    /// <summary>Mowers start only in a running battle and not in previews.</summary>
    public bool CanStartRun() => !editorPreviewMode && TowerDefenseManager._IsGameRunning();

    /// <summary>
    /// Waits for an enemy zombie, then drives right, crushing, sinking in water and leaving at
    /// the map edge.
    /// </summary>
    public virtual void BatchUpdate(double delta)
    {
        if (CachedEditorHint || isDestroy || !CanStartRun()) return;
        var map = TowerDefenseManager.GetMapFeature();
        if (!GodotObject.IsInstanceValid(map?.config)) return;
        if (!run)
        {
            foreach (var character in TowerDefenseManager.Instance.characterRegistry.GetCharactersForLineList(line))
            {
                if (character is TowerDefenseZombie && CheckDifferentCamp(character.camp) && CanCrushTarget(character)
                    && character.WorldHitRect.Intersects(WorldHitRect, true))
                {
                    Run();
                    break;
                }
            }
            return;
        }
        Vector2 position = GetLogicalGlobalPosition() + new Vector2((float)(speed * delta), 0);
        GlobalPosition = position;
        if (!CanTravelInWater && map.GetPlantGridCell(TowerDefenseManager.Instance.GetMapGridPos(position))?.isWater == true)
        {
            var splash = CreateSplash();
            if (GodotObject.IsInstanceValid(splash)) splash.GlobalPosition = position;
            Destroy();
            return;
        }
        // Portal moves and hits happen only offline or on the host; a portal may move the body to another row.
        if (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost)
        {
            TryPassPortal();
            position = GetLogicalGlobalPosition();
            ProcessMowerHits(WorldHitRect, TowerDefenseManager.Instance.GetMapGridPos(position).Y, Vector2.Zero);
        }
        if (HasReachedExit(map.config.edge.Z, position)) Destroy();
    }

    /// <summary>
    /// Carries the body to the twin of a level portal or Por-Tallnut it runs into; it cannot enter
    /// again until its hit box has passed the exit.
    /// </summary>
    private void TryPassPortal()
    {
        Rect2 rect = WorldHitRect;
        if (_portalExitRightEdge.HasValue && rect.Position.X <= _portalExitRightEdge.Value) return;
        _portalExitRightEdge = null;
        int row = TowerDefenseManager.Instance.GetMapGridPos(GetLogicalGlobalPosition()).Y;
        foreach (string group in new[] { "Portal", "PorTallnut" })
        {
            foreach (Node node in GetTree().GetNodesInGroup(group))
            {
                Rect2 exitRect;
                Vector2 exitPosition;
                if (!(node is TowerDefensePortal portal && portal.TryGetExit(rect, row, out exitRect, out exitPosition))
                    && !(node is TowerDefensePlantPorTallnut nut && nut.TryGetExit(rect, row, out exitRect, out exitPosition))) continue;
                Vector2 displacement = exitPosition - GetLogicalGlobalPosition();
                GlobalPosition += displacement;
                _portalExitRightEdge = exitRect.End.X;
                OnPortalTeleported(displacement);
                return;
            }
        }
    }

    public void Run()
    {
        if (run) return;
        run = true;
        sprite?.SetAnimation(runAnimeClips, true);
        AudioManager.Instance.AudioPlay("LawnMower", AudioManagerEnum.TYPE.SFX);
    }

    /// <summary>
    /// Crushes every enemy whose hit box meets rect on the line. offset is where rect sits
    /// relative to the mower body.
    /// </summary>
    public void ProcessMowerHits(Rect2 rect, int hitLine, Vector2 offset)
    {
        foreach (var character in TowerDefenseManager.Instance.characterRegistry.GetCharactersForLineList(hitLine).ToArray())
        {
            if (CheckDifferentCamp(character.camp) && CanCrushTarget(character) && character.WorldHitRect.Intersects(rect, true))
            {
                if (config?.eventList != null) config.Execute(character);
                character.Destroy();
            }
        }
    }

    public TowerDefenseEffectSpriteOnce CreateSplash() =>
        ObjectManager.PoolPop(ObjectManagerConfig.OBJECT.PARTICLES_SPLASH, TowerDefenseManager.GetCharacterNode()) as TowerDefenseEffectSpriteOnce;

    protected virtual bool HasReachedExit(float edgeX, Vector2 position) => position.X > edgeX;

    protected virtual void OnPortalTeleported(Vector2 displacement) { }

    /// <summary>
    /// Keeps the mower on its row when the map changes: a waiting mower goes to the new row start,
    /// a running one to the same grid fraction.
    /// </summary>
    internal void RepositionForChangedMap(TowerDefenseBattleFeatureMap map, TowerDefenseMapConfig previous)
    {
        Vector2 source = GetLogicalGlobalPosition();
        Vector2 destination = run ? map.ProjectToChangedMap(previous, source, line) : TowerDefenseBattleFeatureMower.GetMowerPos(line);
        GlobalPosition = destination;
        RepositionMovementForChangedMap(map, previous, source, destination, line);
    }

    internal virtual void RepositionMovementForChangedMap(TowerDefenseBattleFeatureMap map, TowerDefenseMapConfig previous, Vector2 source, Vector2 destination, int row) { }

    internal virtual void WriteMovementSyncState(Dictionary state, Vector2 position) { }

    internal virtual void ReadMovementSyncState(Dictionary state, Vector2 position) { }

    public Dictionary SyncSerialize()
    {
        var position = GetLogicalGlobalPosition();
        var state = new Dictionary { ["x"] = position.X, ["y"] = position.Y, ["run"] = run };
        WriteMovementSyncState(state, position);
        return state;
    }

    public void SyncDeserialize(Dictionary state)
    {
        var position = new Vector2(state.GetValueOrDefault("x", GlobalPosition.X).AsSingle(), state.GetValueOrDefault("y", GlobalPosition.Y).AsSingle());
        GlobalPosition = position;
        if (state.GetValueOrDefault("run", false).AsBool()) Run();
        ReadMovementSyncState(state, position);
    }

    public virtual Dictionary ExportVariantSave() => new() { ["line"] = line, ["run"] = run, ["x"] = GlobalPosition.X };

    public virtual void ImportVariantSave(Dictionary data)
    {
        line = data.GetValueOrDefault("line", line).AsInt32();
        GlobalPosition = new Vector2(data.GetValueOrDefault("x", GlobalPosition.X).AsSingle(), GlobalPosition.Y);
        if (data.GetValueOrDefault("run", false).AsBool()) Run();
    }

    public void Destroy()
    {
        if (isDestroy) return;
        isDestroy = true;
        QueueFree();
    }
}
