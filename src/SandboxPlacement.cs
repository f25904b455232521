/// <summary>
/// One character of a sandbox layout: its packet, cell, team and per-instance values.
/// </summary>
public class SandboxPlacement
{
    public string Packet { get; set; } = "";
    public int Column { get; set; } = 1;
    public int Row { get; set; } = 1;
    /// <summary>0 is the red team (plant camp), 1 the blue team (zombie camp).</summary>
    public int Team { get; set; }
    /// <summary>1 faces right, -1 faces left.</summary>
    public int Facing { get; set; } = 1;
    public double HealthScale { get; set; } = 1;
    public double ActionSpeed { get; set; } = 1;
    public bool AutoAttack { get; set; } = true;
    /// <summary>Horizontal shift from the cell's plant position.</summary>
    public float OffsetX { get; set; }

    /// <summary>
    /// Checks the values a character can be created with; the cell is checked against the map's grid
    /// when a map is given (a layout on its own knows only its map's name).
    /// </summary>
    public bool Validate(TowerDefenseMapConfig map, out string error)
    {
        error = string.IsNullOrWhiteSpace(Packet) ? "角色包名不能为空。"
            : Team is not (0 or 1) ? "队伍只能是红队（0）或蓝队（1）。"
            : Facing is not (1 or -1) ? "朝向只能是 1 或 -1。"
            : !InRange(HealthScale) ? "生命倍率须大于 0 且不超过 100。"
            : !InRange(ActionSpeed) ? "行动速度须大于 0 且不超过 100。"
            : !float.IsFinite(OffsetX) ? "水平偏移无效。"
            : Column < 1 || Row < 1 || map != null && (Column > map.gridNum.X || Row > map.gridNum.Y)
                ? $"格子（{Column}, {Row}）不在草坪内。"
            : null;
        return error == null;
    }

    private static bool InRange(double value) => value > 0 && value <= 100;

    public SandboxPlacement Copy() => (SandboxPlacement)MemberwiseClone();
}
