/*
 * Immutable records carry combat event data: damage applied with its breakdown, armor and life
 * changes as before and after values, and snapshots of armor and effects.
 */
using System;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioDamageApplied(ValriLioEntityHandle Target, ValriLioEntityHandle Source, string Cause, double Requested, double Modified, double LifeLost, double ArmorDurabilityLost, double CellShieldAbsorbed, bool NoDurabilityLost, bool Lethal)
{
    public ValriLioProjectileSource Attribution { get; init; }

    public string ProjectileKey { get; init; }

    /// <summary>
    /// Because the init accessor is internal, only code in this assembly can set it; it stays null
    /// unless set.
    /// </summary>
    public Vector2? TargetPositionAtEntry { get; internal init; }
}

public sealed record ValriLioArmorSnapshot(string Key, double Hitpoints, double MaximumHitpoints, int Flags);

/// <summary>
/// Nullable members let a snapshot leave duration, remaining duration or strength unset.
/// </summary>
public sealed record ValriLioEffectSnapshot(string Key, double? Duration, double? RemainingDuration, double? Strength);

public sealed record ValriLioArmorChanged(ValriLioEntityHandle Target, string ArmorKey, double Before, double After, bool Removed, string Cause);

public sealed record ValriLioLifeChanged(ValriLioEntityHandle Target, double Before, double After, string Cause);
