using System;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// 植物放置脚印的可选配置
/// </summary>
/// <param name="Width">植物占用的格子宽度</param>
/// <param name="ReplaceSupports">是否可以放置到支撑类植物上</param>
/// <param name="ProtectFromReplacement">是否保护自身免受普通覆盖放置规则替换</param>
public sealed record ValriLioPlantFootprintOptions(
    int Width,
    bool ReplaceSupports = false,
    bool ProtectFromReplacement = false)
{
    /// <summary>是否在放置时包围既有植物</summary>
    public bool Surround { get; init; }

    /// <summary>在包围时，是否可以替换被包围的植物</summary>
    public bool ReplaceSurrounds { get; init; }

    /// <summary>是否强制以中间接缝对齐预览位置</summary>
    public bool StrictCenter { get; init; }

    /// <summary>当因规则替换导致植物死亡时，是否以阳光掉落物形式退还阳光</summary>
    public bool RefundAsSunDrops { get; init; }

    /// <summary>额外的预览位置 Y 轴偏移</summary>
    public float PreviewOffsetY { get; init; }

    /// <summary>支撑高度提供者，根据植物和位置计算支撑平台高度</summary>
    public Func<TowerDefenseCharacter, Vector2I, double, double>? SupportHeightProvider { get; init; }
}
