using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using PlantsVsZombies.Godot.Battle.Sandbox;

/// <summary>
/// A sandbox layout: the map, the stacking rule and the characters a battle starts with. It is what
/// the sandbox saves to and loads from a file.
/// </summary>
public class SandboxScenario
{
    public string Map { get; set; } = "Frontlawn";
    public bool AllowStacking { get; set; }
    public List<SandboxPlacement> Characters { get; set; } = new();

    public bool Validate(out string error)
    {
        error = string.IsNullOrWhiteSpace(Map) ? "未指定地图。"
            : Characters == null ? "布阵缺少角色列表。"
            // The same cap as the session's count of living characters.
            : Characters.Count > 500 ? "角色超过 500 个上限。"
            : Characters.Contains(null) ? "布阵含有空角色。"
            : null;
        if (error != null)
            return false;
        foreach (var placement in Characters)
            if (!placement.Validate(null, out error))
                return false;
        return AllowStacking || ValidateStacking(out error);
    }

    /// <summary>
    /// Without stacking, two characters may cover the same cell only when they may share it.
    /// </summary>
    private bool ValidateStacking(out string error)
    {
        error = null;
        var placed = new List<(SandboxPlacement Placement, TowerDefenseCharacterConfig Config, HashSet<Vector2I> Cells)>();
        foreach (var placement in Characters)
        {
            var config = TowerDefenseManager.GetPacketConfigReadOnly(placement.Packet)?.characterConfig;
            if (config == null)
            {
                error = "未知的角色包：" + placement.Packet;
                return false;
            }
            var cells = GetPlantingCells(config, new Vector2I(placement.Column, placement.Row));
            if (placed.Any(other => !CanSharePlantingCell(config, placement.Team, other.Config, other.Placement.Team) && cells.Overlaps(other.Cells)))
            {
                error = $"格子（{placement.Column}, {placement.Row}）已有同层角色；额外重叠请开启允许叠放。";
                return false;
            }
            placed.Add((placement, config, cells));
        }
        return true;
    }

    public SandboxScenario Copy() => new()
    {
        Map = Map,
        AllowStacking = AllowStacking,
        Characters = Characters?.Select(placement => placement?.Copy()).ToList(),
    };

    public string ToJson() => JsonSerializer.Serialize(this, SandboxJsonContext.Default.SandboxScenario);

    /// <summary>
    /// Reads a layout from JSON; malformed or invalid input gives no scenario and the reason.
    /// </summary>
    public static bool TryRead(string json, out SandboxScenario scenario, out string error)
    {
        scenario = null;
        SandboxScenario read;
        try
        {
            read = JsonSerializer.Deserialize(json ?? "", SandboxJsonContext.Default.SandboxScenario);
        }
        catch (JsonException ex)
        {
            error = "方案文件格式错误：" + ex.Message;
            return false;
        }
        if (read == null)
        {
            error = "方案文件为空。";
            return false;
        }
        if (!read.Validate(out error))
            return false;
        scenario = read;
        return true;
    }

    /// <summary>
    /// The cells a character placed at grid covers: its own and a big plant's extra cells.
    /// </summary>
    public static HashSet<Vector2I> GetPlantingCells(TowerDefenseCharacterConfig config, Vector2I grid)
    {
        var cells = new HashSet<Vector2I> { grid };
        if (config is TowerDefensePlantConfig plant)
            foreach (var offset in plant.extendGrid)
                cells.Add(grid + offset);
        return cells;
    }

    /// <summary>
    /// A base (a character that turns its cell into another ground, like a pot or a lily pad) and a
    /// character standing on it share the cell when they are on the same team.
    /// </summary>
    public static bool CanSharePlantingCell(TowerDefenseCharacterConfig config, int team, TowerDefenseCharacterConfig otherConfig, int otherTeam) =>
        team == otherTeam && IsBase(config) != IsBase(otherConfig);

    private static bool IsBase(TowerDefenseCharacterConfig config) =>
        config.plantGridOverrideType != TowerDefenseEnum.PLANTGRIDTYPE.NOONE;
}
