/*
 * Registers two host-authority modifier points with the extension catalog: one that lets mods
 * adjust level launch settings, and one that gates a victory-screen transition for a mode. Each
 * point gets an id string and validation predicates.
 */
using System.Runtime.CompilerServices;
namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Modifier points for level launch preparation and the victory gate.
/// </summary>
public static class ValriLioLevelPoints
{
    /// <summary>
    /// Reading both fields forces the class's static initializers to run when the module loads, so
    /// both points are registered before any code looks them up.
    /// </summary>
    [ModuleInitializer]
    internal static void Install()
    {
        _ = Prepare;
        _ = VictoryGate;
    }

    /// <summary>
    /// Validation is delegated to ValriLioLevelPreparation.Validate, which limits which launch
    /// settings a modifier may change.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioLevelPreparationValues> Prepare =
        ValriLioExtensionCatalog.Modifier<ValriLioLevelPreparationValues>(
            "level.prepare.v3", ValriLioAuthority.Host, ValriLioLevelPreparation.Validate);
    /// <summary>
    /// The first predicate needs a non-null candidate with the same Mode. The second holds when the
    /// previous gate was already allowed or the candidate denies, so it fails only for a change
    /// from denied to allowed.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioModeGate> VictoryGate =
        ValriLioExtensionCatalog.Modifier<ValriLioModeGate>(
            "mode.victory-gate.v3", ValriLioAuthority.Host,
            (original, candidate) => candidate is not null && candidate.Mode == original.Mode,
            (previous, candidate) => previous.Allowed || !candidate.Allowed);
}
