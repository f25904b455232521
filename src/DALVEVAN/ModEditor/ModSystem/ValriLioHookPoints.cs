/*
 * Declares the payload types passed to mod extension points, a static catalog of those points
 * keyed by versioned string IDs, a record for a snapshot of one registration, and an exception
 * that wraps a failed mod callback. Event and request payloads carry init-only context, while the
 * damage and cost requests also expose settable numeric values. AllIds lists the ID of every point
 * declared in the catalog, in declaration order.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// 角色事件。入口：<see cref="ValriLioHookPoints.CharacterCreated" />、
/// <see cref="ValriLioHookPoints.CharacterDestroyed" />。
/// </summary>
public sealed class ValriLioCharacterEvent
{
    /// <summary>
    /// `null!` satisfies the non-nullable type without a real value, so whoever creates the event
    /// must set Character in an object initializer or readers will see null.
    /// </summary>
    public TowerDefenseCharacter Character { get; init; } = null!;
    public GodotObject? Packet { get; init; }
    public Vector2 Position { get; init; }
    public Vector2 GridPosition { get; init; }
}

/// <summary>
/// UI 挂载事件。入口：<see cref="ValriLioHookPoints.UiMount" />。
/// </summary>
public sealed class ValriLioUiMountEvent
{
    public Control Root { get; init; } = null!;
    public ValriLioLifetime? SceneLifetime { get; init; }
}

/// <summary>
/// 伤害计算请求。入口：<see cref="ValriLioHookPoints.DamageCalculation" />。
/// </summary>
public sealed class ValriLioDamageRequest
{
    public TowerDefenseCharacter Target { get; init; } = null!;
    public GodotObject? Source { get; init; }
    /// <summary>
    /// Amount and DamageLimit have public setters, unlike Target and Source, so they can be changed
    /// after the request is built; DamageLimit starts at -1 when no value is given.
    /// </summary>
    public double Amount { get; set; }
    public double DamageLimit { get; set; } = -1;
}

/// <summary>
/// 种植授权请求。入口：<see cref="ValriLioHookPoints.PlantPlacement" />。
/// </summary>
public sealed class ValriLioPlantPlacementRequest
{
    public GodotObject? Packet { get; init; }
    public GodotObject? Target { get; init; }
    public Vector2I Cell { get; init; }
}

/// <summary>
/// 种植费用请求。入口：<see cref="ValriLioHookPoints.PlantCost" />。
/// </summary>
public sealed class ValriLioPlantCostRequest
{
    public GodotObject? Packet { get; init; }
    /// <summary>
    /// Cost is settable, while Packet is fixed at initialization.
    /// </summary>
    public long Cost { get; set; }
}

/// <summary>
/// Runtime 导出的扩展点 ID 集合。
/// </summary>
public static class ValriLioHookPoints
{
    public static readonly ValriLioNotificationPoint<ValriLioBattleEvent> BattleStarted = new("battle.started.v1");
    public static readonly ValriLioNotificationPoint<ValriLioBattleEvent> BattleEnded = new("battle.ended.v1");
    public static readonly ValriLioNotificationPoint<ValriLioCharacterEvent> CharacterCreated = new("character.created.v1");
    public static readonly ValriLioNotificationPoint<ValriLioCharacterEvent> CharacterDestroyed = new("character.destroyed.v1");
    public static readonly ValriLioNotificationPoint<ValriLioUiMountEvent> UiMount = new("ui.mount.v1");
    public static readonly ValriLioHookPoint<ValriLioDamageRequest, double> DamageCalculation = new("damage.calculate.v1");
    public static readonly ValriLioHookPoint<ValriLioPlantPlacementRequest, bool> PlantPlacement = new("plant.placement.v1");
    public static readonly ValriLioHookPoint<ValriLioPlantCostRequest, long> PlantCost = new("plant.cost.v1");

    /// <summary>
    /// Static initializers run in textual order, so the point fields above are already assigned
    /// when this array reads their Id; moving this property above them would dereference null
    /// fields. Array.AsReadOnly wraps the array, so callers cannot change its entries.
    /// </summary>
    public static IReadOnlyList<string> AllIds { get; } = Array.AsReadOnly(new[]
    {
        BattleStarted.Id,
        BattleEnded.Id,
        CharacterCreated.Id,
        CharacterDestroyed.Id,
        UiMount.Id,
        DamageCalculation.Id,
        PlantPlacement.Id,
        PlantCost.Id,
    });
}

/// <summary>
/// 单条注册的不可变快照。
/// </summary>
public sealed record ValriLioHookSnapshot(
    string OwnerId,
    string RegistrationId,
    string PointId,
    ValriLioHookKind Kind,
    bool Active,
    int Order);

/// <summary>
/// 第三方回调异常的包装。
/// </summary>
public sealed class ValriLioHookCallbackException : Exception
{
    public string OwnerId { get; }
    public string PointId { get; }

    /// <summary>
    /// The message embeds both IDs, and the original failure is kept as InnerException so its stack
    /// trace survives the wrapping.
    /// </summary>
    internal ValriLioHookCallbackException(string owner, string point, Exception inner)
        : base($"Mod '{owner}' 扩展点 '{point}' 执行失败。", inner)
    {
        OwnerId = owner;
        PointId = point;
    }
}
