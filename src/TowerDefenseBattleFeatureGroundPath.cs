/*
 * Lays a ground path of the configured type across eligible rows when a level starts, and can
 * release the paths' permanent segments once a countdown ends. Init reads the config and finds the
 * map feature. GameInit places the paths once, only on the host or in single player. Process runs
 * the countdown, which is also saved and synced. CaptureState and ApplyState serialize rows that
 * still hold a permanent length or a timed remainder; ApplyState rebuilds those rows and frees any
 * others that still hold such state.
 */
using Godot;
using Godot.Collections;
using System.Threading.Tasks;

/// <summary>
/// 关卡启动时为配置的列铺设地面路面。
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureGroundPath : TowerDefenseBattleFeature
{
    // 开启此行为
    public bool open = true;
    // 地面轨道类型
    public string pathType = "Ice";
    // 从哪一列开始铺设
    public int beginColumn = 5;
    // 自关卡初始化起计时，超过此秒数后释放已铺设路面的永久段。
    // 默认 0 表示永久保留已铺设路面。
    public double duration = 0;

    /// <summary>
    /// Seconds left before release. Process returns early at zero, so a duration of 0 never starts
    /// a countdown.
    /// </summary>
    private double _remainingDuration;
    /// <summary>
    /// Set by both GameInit and ApplyState, so a loaded or synced level never lays paths a second
    /// time.
    /// </summary>
    private bool _initialized;
    private TowerDefenseBattleFeatureMap _map;

    private bool SupportsType => GroundPathRegistry.IsRegistered(pathType);

    public override void Init(Dictionary config)
    {
        base.Init(config);
        open = data.GetValueOrDefault("Open", true).AsBool();
        pathType = data.GetValueOrDefault("Type", "Ice").AsString();
        // Columns are 1-based; a configured 0 or a negative value becomes 1.
        beginColumn = System.Math.Max(1, data.GetValueOrDefault("BeginColumn", 5).AsInt32());
        var configuredDuration = data.GetValueOrDefault("Duration", 0.0).AsDouble();
        // NaN, infinity and negative values all become 0, which keeps the paths permanently.
        duration = double.IsFinite(configuredDuration)
            ? System.Math.Max(0, configuredDuration)
            : 0;
        _map = GetFeature<TowerDefenseBattleFeatureMap>("Map");
    }

    public override Task GameInit()
    {
        // The flag is set only after this check, so a call that returns here can still lay paths
        // on a later call.
        if (_initialized || !IsLifetimeActive || Global.IsMultiplayerMode && !MultiPlayerManager.IsHost)
            return Task.CompletedTask;
        _initialized = true;

        // The flag is already set, so a disabled feature or an unregistered type is never retried.
        if (!open || !SupportsType || !GodotObject.IsInstanceValid(_map?.config))
            return Task.CompletedTask;

        _remainingDuration = duration;
        for (var line = 1; line <= _map.config.gridNum.Y; line++)
        {
            if (beginColumn > _map.config.gridNum.X)
                continue;
            var gridPosition = new Vector2I(beginColumn, line);
            // A row is skipped if its start cell is missing or if any cell in it is water.
            if (!GodotObject.IsInstanceValid(_map.GetPlantGridCell(gridPosition)) || IsWaterLane(line))
                continue;

            var globalPosition = TowerDefenseManager.GetMapCellPlantPos(gridPosition);
            // Moves the start half a cell width to the left of the plant position.
            globalPosition.X -= _map.config.gridSize.X * 0.5f;
            var path = _map.SetGroundPathPos(pathType, line, globalPosition);
            if (path is not null)
                path.permanentLength = System.Math.Max(0, _map.config.mapSize.X - globalPosition.X);
        }

        return Task.CompletedTask;
    }

    private bool IsWaterLane(int row)
    {
        for (var column = 1; column <= _map.config.gridNum.X; column++)
        {
            if (_map.GetPlantGridCell(new Vector2I(column, row))?.isWater == true)
                return true;
        }

        return false;
    }

    public override Task GameInitFromProgress() => Task.CompletedTask;

    public override void Process(double delta)
    {
        if (_remainingDuration <= 0 || !IsLifetimeActive || control?.isGameRunning != true
            || !TowerDefenseManager.HasGameplayAuthority
            || !GodotObject.IsInstanceValid(_map?.config))
            return;

        // The clamp makes the countdown land exactly on zero, which stops all later ticks.
        _remainingDuration = System.Math.Max(0, _remainingDuration - delta);
        if (_remainingDuration > 0)
            return;

        for (var line = 1; line <= _map.config.gridNum.Y; line++)
            _map.GetGroundPath(pathType, line)?.ReleasePermanentSegment(true);
    }

    public override Dictionary SaveFeature() => CaptureState();

    public override Dictionary SyncSerialize() => CaptureState();

    public override void LoadFeature(Dictionary state, TowerDefenseLevelSaveConfigCSharp owner) => ApplyState(state);

    public override void SyncDeserialize(Dictionary state) => ApplyState(state);

    private Dictionary CaptureState()
    {
        var rows = new Godot.Collections.Array();
        if (GodotObject.IsInstanceValid(_map?.config))
        {
            for (var line = 1; line <= _map.config.gridNum.Y; line++)
            {
                var path = _map.GetGroundPath(pathType, line);
                if (path == null)
                    continue;
                // Rows with no permanent length and no timed remainder are not saved, matching
                // what ApplyState will restore.
                if (path.permanentLength <= 0 && !path.IsTimedRemainder)
                    continue;
                rows.Add(path.CapturePathState());
            }
        }

        var state = new Dictionary { ["Rows"] = rows };
        if (duration > 0)
            state["DurationRemaining"] = _remainingDuration;
        return state;
    }

    private void ApplyState(Dictionary state)
    {
        _initialized = true;
        if (!IsLifetimeActive || !open || !SupportsType || !GodotObject.IsInstanceValid(_map?.config))
            return;

        var configuredRemaining = state.GetValueOrDefault("DurationRemaining", 0.0).AsDouble();
        // Clamped to the range 0 to duration, so with a duration of 0 any saved time becomes 0 and
        // nothing is released later.
        _remainingDuration = double.IsFinite(configuredRemaining)
            ? System.Math.Clamp(configuredRemaining, 0, duration)
            : 0;
        var restoredRows = new System.Collections.Generic.HashSet<int>();
        var rows = state.GetValueOrDefault("Rows", new Godot.Collections.Array()).AsGodotArray();
        foreach (var value in rows)
        {
            if (value.VariantType != Variant.Type.Dictionary)
                continue;
            var pathState = value.AsGodotDictionary();
            var row = pathState.GetValueOrDefault("Row", 0).AsInt32();
            var permanentLength = pathState.GetValueOrDefault("PermanentLength", 0.0).AsDouble();
            var length = pathState.GetValueOrDefault("Length", 0.0).AsDouble();
            var remaining = pathState.GetValueOrDefault("Remaining", 0.0).AsDouble();
            // Skips entries with a row outside the grid, non-finite numbers, a non-positive
            // length, or a length shorter than its permanent part.
            if (row < 1 || row > _map.config.gridNum.Y
                || !double.IsFinite(permanentLength)
                || !double.IsFinite(length)
                || !double.IsFinite(remaining)
                || permanentLength < 0
                || length <= 0
                || length < permanentLength)
                continue;
            if (permanentLength == 0 && !pathState.GetValueOrDefault("TimedRemainder", false).AsBool())
                continue;
            // The path is placed so that it ends at the right edge. For example, a width of 900
            // and a length of 600 give a start X of 300. The cap keeps X from going negative.
            length = System.Math.Min(length, _map.config.mapSize.X);
            var restored = _map.SetGroundPathPos(
                pathType,
                row,
                new Vector2(_map.config.mapSize.X - (float)length, 0));
            if (restored == null)
                continue;
            restored.RestorePathState(pathState, _map.config.mapSize.X);
            restoredRows.Add(row);
        }

        // Frees paths that still hold permanent or timed state but were missing from the snapshot,
        // so the local map matches the saved state.
        for (var line = 1; line <= _map.config.gridNum.Y; line++)
        {
            var path = _map.GetGroundPath(pathType, line);
            if (!restoredRows.Contains(line) && path != null
                && (path.permanentLength > 0 || path.IsTimedRemainder))
                path.QueueFree();
        }
    }

    public override void Destroy()
    {
        if (GodotObject.IsInstanceValid(_map?.config))
        {
            for (var line = 1; line <= _map.config.gridNum.Y; line++)
                _map.GetGroundPath(pathType, line)?.ReleasePermanentSegment(false);
        }

        // Process and CaptureState check the map config before using it, so they do nothing once
        // the map reference is cleared.
        _map = null;
        base.Destroy();
    }
}
