using System;
using DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// One collected drop: whose account it credits, its value and where it came from.
/// Legacy drops credit the local economy the old way.
/// </summary>
public readonly record struct DropItemCollectionContext(
    EconomyAccountId AccountId,
    long Value,
    ValriLioSunSource Attribution,
    Guid BattleSessionId,
    bool UsesLegacyLocalEconomy);
