using System.Collections.Generic;
using Godot;

/// <summary>
/// The battle map: its config, the grid of cells (1-based, plantGrid[x][y]), line use, ground
/// paths and the map nodes that draw it.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureMap : TowerDefenseBattleFeature
{
    /// <summary>The map config in use; mapConfig is the one the level started with.</summary>
    public TowerDefenseMapConfig config;
    public TowerDefenseMapConfig mapConfig;
    public TowerDefenseMap currentMap;
    public TowerDefenseMapControl mapControl;
    public PacketPickControl packetPickControl;
    public Godot.Collections.Array<Godot.Collections.Array> plantGrid = new();
    public Godot.Collections.Array<bool> lineUse = new();
    public Godot.Collections.Array iceCapList = new();
    public Rect2 groundRect;
    /// <summary>Planting a packet fills the whole column rather than one cell.</summary>
    public bool isPlantColumn;

    /// <summary>Changes whenever plantGrid is rebuilt.</summary>
    public ulong PlantGridRevision { get; private set; }

    private readonly Dictionary<(string, int), TowerDefenseGroundPath> _groundPaths = new();
    private readonly Dictionary<Vector2I, TowerDefenseCellConfig> _cellConfigs = new();
    private Tween _dayNightTween;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        string mapName = data.GetValueOrDefault("MapName", "").AsString();
        config = mapConfig = TowerDefenseManager.Instance.GetMapConfig(mapName) ?? config;
        isPlantColumn = data.GetValueOrDefault("PlantColumn", false).AsBool();
        mapControl ??= control.GetNodeOrNull<TowerDefenseMapControl>("%MapControl");
        if (mapControl != null) mapControl.mapFeature = this;
        currentMap ??= control.GetNodeOrNull<TowerDefenseMap>("%Map");
        packetPickControl ??= control.GetNodeOrNull<PacketPickControl>("%PacketPickControl");
        PlantGridInit();
    }

    /// <summary>
    /// Builds one cell per grid position and resets line use and ice caps.
    /// </summary>
    public void PlantGridInit()
    {
        if (!GodotObject.IsInstanceValid(config)) return;
        Vector2I num = config.gridNum;
        plantGrid = new();
        _cellConfigs.Clear();
        for (int x = 0; x <= num.X; x++)
        {
            var column = new Godot.Collections.Array();
            column.Resize(num.Y + 1);
            if (x > 0)
            {
                for (int y = 1; y <= num.Y; y++)
                {
                    var cell = new TowerDefenseCellInstance();
                    cell.gridPos = new Vector2I(x, y);
                    var cellConfig = new TowerDefenseCellConfig { pos = cell.gridPos };
                    _cellConfigs[cell.gridPos] = cellConfig;
                    cell.Init(cellConfig);
                    column[y] = cell;
                }
            }
            plantGrid.Add(column);
        }
        // Cells the map lists keep their own ground; the rest are plain soil.
        foreach (TowerDefenseCellConfig cellConfig in config.cellConfig ?? new())
        {
            var cell = GetPlantGridCell(cellConfig.pos);
            if (cell == null) continue;
            cell.Init(cellConfig);
            _cellConfigs[cellConfig.pos] = cellConfig;
        }
        lineUse = new();
        for (int y = 0; y <= num.Y; y++) lineUse.Add(IsConfigLineUsable(config.lineUse, y));
        iceCapList = new();
        iceCapList.Resize(num.Y + 1);
        groundRect = new Rect2(config.gridBeginPos, config.gridSize * new Vector2(num.X, num.Y));
        PlantGridRevision++;
    }

    /// <summary>Whether the map config opens line (1-based) for planting: lineUse lists the lines from line 1, and lines it leaves out are open.</summary>
    public static bool IsConfigLineUsable(IList<bool> configLineUse, int line) =>
        line < 1 || line > configLineUse.Count || configLineUse[line - 1];

    public TowerDefenseCellInstance GetPlantGridCell(Vector2I gridPos)
    {
        if (gridPos.X < 1 || gridPos.X >= plantGrid.Count) return null;
        var column = plantGrid[gridPos.X];
        return gridPos.Y >= 1 && gridPos.Y < column.Count ? column[gridPos.Y].AsGodotObject() as TowerDefenseCellInstance : null;
    }

    public void SetGridType(TowerDefenseCellConfig cellConfig)
    {
        foreach (var column in plantGrid)
        {
            foreach (Variant cell in column)
            {
                if (cell.AsGodotObject() is not TowerDefenseCellInstance instance) continue;
                instance.Init(cellConfig);
                _cellConfigs[instance.gridPos] = cellConfig;
            }
        }
        PlantGridRevision++;
    }

    public void SetLineUse(int line, bool use)
    {
        if (line > 0 && line < lineUse.Count) lineUse[line] = use;
    }

    public bool LineHasType(int line, TowerDefenseEnum.PLANTGRIDTYPE type)
    {
        for (int x = 1; x < plantGrid.Count; x++)
        {
            if (_cellConfigs.TryGetValue(new Vector2I(x, line), out var cellConfig) && cellConfig.gridType.Contains(type)) return true;
        }
        return false;
    }

    /// <summary>
    /// The ice cap of a line is its "Ice" ground path, reaching from its front (leftmost) point to
    /// the map's right edge; it only grows leftwards.
    /// </summary>
    public void SetIceCapPos(int line, Vector2 pos)
    {
        if (line <= 0 || line >= iceCapList.Count) return;
        if (TryGetIceCapFrontX(line, out float frontX) && frontX <= pos.X) return;
        var path = SetGroundPathPos("Ice", line, pos);
        if (path == null) return;
        path.length = System.Math.Max(0, config.mapSize.X - pos.X);
        iceCapList[line] = path;
    }

    public bool TryGetIceCapFrontX(int line, out float frontX)
    {
        var path = GetGroundPath("Ice", line);
        frontX = path?.GlobalPosition.X ?? 0f;
        return path != null;
    }

    public TowerDefenseGroundPath GetGroundPath(string pathType, int line) =>
        _groundPaths.TryGetValue((pathType, line), out var path) && GodotObject.IsInstanceValid(path) ? path : null;

    /// <summary>
    /// Lays (or moves) the line's path of this type so it starts at pos.
    /// </summary>
    public TowerDefenseGroundPath SetGroundPathPos(string pathType, int line, Vector2 pos)
    {
        var path = GetGroundPath(pathType, line);
        if (path == null)
        {
            path = GroundPathRegistry.Create(pathType);
            if (path == null) return null;
            path.gridPos = new Vector2I(0, line);
            TowerDefenseManager.GetCharacterNode().AddChild(path);
            _groundPaths[(pathType, line)] = path;
        }
        path.GlobalPosition = pos;
        return path;
    }

    /// <summary>
    /// Switches to another map config after delay seconds; cells, line use and the grid metrics
    /// are rebuilt for it.
    /// </summary>
    public async void MapChange(TowerDefenseMapConfig newConfig, double duration, double delay)
    {
        if (delay > 0) await control.ToSignal(control.GetTree().CreateTimer(delay, false), SceneTreeTimer.SignalName.Timeout);
        if (!IsLifetimeActive) return;
        TowerDefenseMapConfig previous = config;
        Vector2I oldSize = previous?.gridNum ?? Vector2I.Zero;
        config = newConfig;
        PlantGridInit();
        TowerDefenseManager.Instance.MapIsChange();
        if (GodotObject.IsInstanceValid(BulletField.Instance)) BulletField.Instance.RemoveClippedBullets(oldSize, config.gridNum);
        if (GodotObject.IsInstanceValid(mapControl) && duration > 0)
        {
            mapControl.Modulate = new Color(1, 1, 1, 0);
            mapControl.CreateTween().TweenProperty(mapControl, "modulate:a", 1.0, duration);
        }
        foreach (var mower in TowerDefenseManager.Instance.GetMower())
        {
            if (mower.AsGodotObject() is not TowerDefenseMower m) continue;
            if (IsClippedCell(new Vector2I(1, m.line), oldSize, config.gridNum)) m.Destroy();
            else m.RepositionForChangedMap(this, previous);
        }
    }

    /// <summary>
    /// Darkens the map for switchTimer seconds as night and then returns to day.
    /// </summary>
    public void MapDayNightSwitch(double duration, double switchTimer, double returnDuration)
    {
        if (!GodotObject.IsInstanceValid(mapControl?.canvasModulate)) return;
        _dayNightTween?.Kill();
        _dayNightTween = mapControl.CreateTween();
        _dayNightTween.TweenProperty(mapControl.canvasModulate, "color", new Color(0.45f, 0.45f, 0.6f), duration);
        _dayNightTween.TweenInterval(switchTimer);
        _dayNightTween.TweenProperty(mapControl.canvasModulate, "color", Colors.White, returnDuration);
    }

    /// <summary>
    /// True for a cell that was inside the old grid but falls outside the new one.
    /// </summary>
    public static bool IsClippedCell(Vector2I cell, Vector2I oldSize, Vector2I newSize) =>
        cell.X >= 1 && cell.Y >= 1 && cell.X <= oldSize.X && cell.Y <= oldSize.Y
        && (cell.X > newSize.X || cell.Y > newSize.Y);

    /// <summary>
    /// Moves a point placed on the previous map to the same grid fraction of the current one, on
    /// the given row.
    /// </summary>
    public Vector2 ProjectToChangedMap(TowerDefenseMapConfig previous, Vector2 point, int row)
    {
        if (!GodotObject.IsInstanceValid(previous) || !GodotObject.IsInstanceValid(config)) return point;
        float column = (point.X - previous.gridBeginPos.X) / previous.gridSize.X;
        return new Vector2(config.gridBeginPos.X + column * config.gridSize.X, (float)TowerDefenseManager.GetMapLineY(row));
    }
}
