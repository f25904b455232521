/*
 * Defines the event payloads for character attacks, projectile hits, target selection and
 * projectile launches, and builds one catalog extension point for each payload. Notification
 * points pass events along. Modifier points pair a payload with a validator for replacement
 * candidates, and the launch point also has a combiner. A module initializer reads every point
 * field, then registers the two legacy character hook ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed record ValriLioAttackEvent(ValriLioEntityHandle Source, ValriLioEntityHandle Target, string Kind, string Phase);

public sealed record ValriLioProjectileHitEvent(
    ValriLioEntityHandle Source,
    ValriLioEntityHandle Target,
    string ProjectileKey,
    double LifeLost)
{
    public ValriLioProjectileSource Attribution { get; init; }
}

public sealed record ValriLioTargetSelection(
    ValriLioEntityHandle Source,
    IReadOnlyList<ValriLioEntityHandle> Candidates,
    ValriLioEntityHandle Selected);

public sealed record ValriLioProjectileLaunch(
    ValriLioEntityHandle Source,
    string ProjectileKey,
    double Damage,
    double Speed,
    Godot.Vector2 Velocity)
{
    public ValriLioProjectileSource Attribution { get; init; }
}

public static class ValriLioCharacterPoints
{
    public static readonly ValriLioEventPoint<ValriLioCharacterLifecycleEvent> Lifecycle =
        ValriLioExtensionCatalog.Notification<ValriLioCharacterLifecycleEvent>(
            "character.lifecycle.v3",
            ValriLioAuthority.Local,
            false);
    public static readonly ValriLioEventPoint<ValriLioAttackEvent> Attack =
        ValriLioExtensionCatalog.Notification<ValriLioAttackEvent>(
            "character.attack.v3",
            ValriLioAuthority.Host,
            false);
    public static readonly ValriLioEventPoint<ValriLioProjectileHitEvent> ProjectileHit =
        ValriLioExtensionCatalog.Notification<ValriLioProjectileHitEvent>(
            "projectile.hit.v3",
            ValriLioAuthority.Host,
            false);
    /// <summary>
    /// A candidate must keep the same source and the very same candidate list instance. Its pick
    /// must be default, meaning no target, or one of the original candidates; with candidates [A,
    /// B], picking C is rejected.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioTargetSelection> TargetSelection =
        ValriLioExtensionCatalog.Modifier<ValriLioTargetSelection>(
            "character.target.v3",
            ValriLioAuthority.Host,
            static (original, candidate) =>
                candidate is not null
                && candidate.Source == original.Source
                && ReferenceEquals(candidate.Candidates, original.Candidates)
                && (candidate.Selected == default
                    || original.Candidates.Contains(candidate.Selected)));
    /// <summary>
    /// Source, attribution and projectile key must stay unchanged. Damage is only checked to be
    /// finite, so zero or negative damage passes, while speed must also be non-negative.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioProjectileLaunch> ProjectileLaunch =
        ValriLioExtensionCatalog.Modifier<ValriLioProjectileLaunch>(
            "projectile.launch.v3",
            ValriLioAuthority.Host,
            static (original, candidate) =>
                candidate is not null
                && candidate.Source == original.Source
                && candidate.Attribution == original.Attribution
                && candidate.ProjectileKey == original.ProjectileKey
                && double.IsFinite(candidate.Damage)
                && double.IsFinite(candidate.Speed)
                && candidate.Speed >= 0
                && candidate.Velocity.IsFinite(),
            combiner: static (original, candidate) => candidate is not null
                && candidate.Attribution.IsEmpty
                && !original.Attribution.IsEmpty
                    ? candidate with { Attribution = original.Attribution }
                    : candidate);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        // Reading each field runs the static initializers, so all five points are built when the
        // module initializes rather than on first use.
        _ = Lifecycle;
        _ = Attack;
        _ = ProjectileHit;
        _ = TargetSelection;
        _ = ProjectileLaunch;
        // Legacy points are registered by the ids of the older hook points.
        ValriLioExtensionCatalog.RegisterLegacyPoint(
            ValriLioHookPoints.CharacterCreated.Id);
        ValriLioExtensionCatalog.RegisterLegacyPoint(
            ValriLioHookPoints.CharacterDestroyed.Id);
    }
}
