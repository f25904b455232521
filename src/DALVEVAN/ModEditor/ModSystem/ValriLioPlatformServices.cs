/*
 * Reports the state of the current tower-defense battle and issues a host-side outcome-evaluation
 * command through a mode service. It also declares the record payloads for battle lifecycle,
 * pause, wave and reinforcement events, and registers the matching extension points in the
 * catalog. The reinforcements modifier accepts a candidate only if it keeps the original wave
 * number and stays within fixed size limits. A module initializer forces these registrations to
 * run when the module loads, and it also registers two legacy hook ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed class ValriLioModeService
{
    /// <summary>
    /// Identifies the caller to ExecuteCommand for every command this service issues.
    /// </summary>
    private readonly string owner;

    internal ValriLioModeService(string owner)
    {
        this.owner = owner;
    }

    /// <summary>
    /// Prefers the processName configured on either level-config type. If that is null or empty, it
    /// falls back to the runtime type name of the given process, or of the control's own process,
    /// and returns "" when neither exists. For example, a config with no processName and a process
    /// of type Foo yields "Foo".
    /// </summary>
    internal static string ModeKey(TowerDefenseControlNew? control, TowerDefenseBattleProcess? process = null)
    {
        var configured = control?.levelConfig is TowerDefenseLevelConfig classic ? classic.processName?.ToString() :
            control?.levelConfig is TowerDefenseLevelNewConfig modern ? modern.processName?.ToString() : null;
        return !string.IsNullOrEmpty(configured)
            ? configured
            : ((object?)process ?? control?.process)?.GetType().Name ?? "";
    }

    /// <summary>
    /// Returns null when there is no valid current control, so callers must handle a missing
    /// battle.
    /// </summary>
    public ValriLioModeState? GetState()
    {
        var control = TowerDefenseManager.CurrentControl;
        return GodotObject.IsInstanceValid(control)
            ? new ValriLioModeState(ValriLioExtensions.SessionId, control.levelConfig?.name ?? "", ModeKey(control), control.isGameRunning, control.isGameFail, control.HasPendingBattleOperations)
            : null;
    }

    /// <summary>
    /// The second delegate requires that this is a single-player game or the host, that the control
    /// and its process are valid, that the game is running, that the scene tree is not paused and
    /// that no victory operations are pending. Only then does the first delegate call
    /// EvaluateOutcome.
    /// </summary>
    public Task<ValriLioCommandResult<bool>> RequestOutcomeEvaluation() =>
        ValriLioExtensions.ExecuteCommand(owner, "mode.evaluate",
            () => TowerDefenseManager.CurrentControl.process.EvaluateOutcome(),
            () => (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost)
                && GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl)
                && TowerDefenseManager.CurrentControl.isGameRunning
                && TowerDefenseManager.CurrentControl.GetTree().Paused is false
                && TowerDefenseManager.CurrentControl.HasPendingVictoryOperations is false
                && GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl.process), "");
}

public sealed record ValriLioBattleState(string LevelKey, string Phase, string Result = "");
public sealed record ValriLioPauseState(bool Paused, string Kind);
public sealed record ValriLioWaveState(int Wave, int Batch, bool Huge, bool Final);
public sealed record ValriLioReinforcement(string ContentKey, int Lane, int Count = 1);
public sealed record ValriLioWaveReinforcements(int Wave, IReadOnlyList<ValriLioReinforcement> Entries);

public static class ValriLioLifecyclePoints
{
    /// <summary>
    /// The ready, result and wave points use Host authority with false, while the restored,
    /// settlement, exit and pause points use Local authority with true.
    /// </summary>
    public static readonly ValriLioEventPoint<ValriLioBattleState> Ready = ValriLioExtensionCatalog.Notification<ValriLioBattleState>("battle.ready.v3", ValriLioAuthority.Host, false);
    public static readonly ValriLioEventPoint<ValriLioBattleState> Restored = ValriLioExtensionCatalog.Notification<ValriLioBattleState>("battle.restored.v3", ValriLioAuthority.Local, true);
    public static readonly ValriLioEventPoint<ValriLioBattleState> Result = ValriLioExtensionCatalog.Notification<ValriLioBattleState>("battle.result.v3", ValriLioAuthority.Host, false);
    public static readonly ValriLioEventPoint<ValriLioBattleState> SettlementCompleted = ValriLioExtensionCatalog.Notification<ValriLioBattleState>("battle.settlement.completed.v3", ValriLioAuthority.Local, true);
    public static readonly ValriLioEventPoint<ValriLioBattleState> Exited = ValriLioExtensionCatalog.Notification<ValriLioBattleState>("battle.exited.v3", ValriLioAuthority.Local, true);
    public static readonly ValriLioEventPoint<ValriLioPauseState> SimulationPause = ValriLioExtensionCatalog.Notification<ValriLioPauseState>("battle.pause.simulation.v3", ValriLioAuthority.Local, true);
    public static readonly ValriLioEventPoint<ValriLioPauseState> NetworkPauseUi = ValriLioExtensionCatalog.Notification<ValriLioPauseState>("battle.pause.network-ui.v3", ValriLioAuthority.Local, true);
    public static readonly ValriLioEventPoint<ValriLioWaveState> WaveReady = ValriLioExtensionCatalog.Notification<ValriLioWaveState>("wave.ready.v3", ValriLioAuthority.Host, false);
    public static readonly ValriLioEventPoint<ValriLioWaveState> WaveBegin = ValriLioExtensionCatalog.Notification<ValriLioWaveState>("wave.begin.v3", ValriLioAuthority.Host, false);
    public static readonly ValriLioEventPoint<ValriLioWaveState> WaveSpawnCompleted = ValriLioExtensionCatalog.Notification<ValriLioWaveState>("wave.spawn.completed.v3", ValriLioAuthority.Host, false);
    /// <summary>
    /// A candidate is rejected if it is null, changes the wave number, or fails
    /// ValidateReinforcements.
    /// </summary>
    public static readonly ValriLioModifierPoint<ValriLioWaveReinforcements> Reinforcements = ValriLioExtensionCatalog.Modifier<ValriLioWaveReinforcements>(
        "wave.reinforcements.v3",
        ValriLioAuthority.Host,
        static (original, candidate) => candidate is not null
            && candidate.Wave == original.Wave
            && ValidateReinforcements(candidate),
        null,
        null);

    /// <summary>
    /// The wave must be positive, there may be at most 128 entries, and each entry needs a
    /// non-blank key of up to 256 chars, a positive lane and a count from 1 to 128. The summed
    /// count is also capped at 128, so counts of 64 and 64 pass but 100 and 29 fail.
    /// </summary>
    internal static bool ValidateReinforcements(ValriLioWaveReinforcements value) =>
        value is { Wave: > 0, Entries: not null } &&
        value.Entries.Count <= 128 &&
        value.Entries.All(x => x is not null && !string.IsNullOrWhiteSpace(x.ContentKey) && x.ContentKey.Length <= 256 &&
            x.Lane > 0 && x.Count > 0 && x.Count <= 128) &&
        value.Entries.Sum(x => x.Count) <= 128;

    [ModuleInitializer]
    internal static void Install()
    {
        // Reading a static field triggers this class's static initializers, which creates every
        // point above at module load.
        _ = Ready;
        ValriLioExtensionCatalog.RegisterLegacyPoint(ValriLioHookPoints.BattleStarted.Id);
        ValriLioExtensionCatalog.RegisterLegacyPoint(ValriLioHookPoints.BattleEnded.Id);
    }
}
