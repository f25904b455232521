/*
 * Collects update notices for the game and its mods into one main-thread list. Worker threads only
 * enqueue submissions and removals; Pump, called on the main thread, drains both queues and hands
 * each submission back to its service's Accept. Mod self-checks, built-in package reports and the
 * host notice are stored apart and merged by Snapshot into one ordered list. Every accepted change
 * raises Changed, and ReconcileInstalled and Shutdown drop rows that no longer match what is
 * installed or loaded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// One display row; ModId is empty, IsHost true and LoadOrder -1 only for the game itself, as built
/// by ReportHost.
/// </summary>
internal sealed record XWHostUpdateNotice(
    string ModId,
    string DisplayName,
    string CurrentVersion,
    string LatestVersion,
    string Notes,
    string UpdateUrl,
    bool IsHost,
    int LoadOrder);

internal sealed class ValriLioUpdateSubmission
{
    public ValriLioUpdateSubmission(ValriLioUpdateService service, ValriLioUpdateNotice notice)
    {
        Service = service;
        Notice = notice;
        // RunContinuationsAsynchronously stops awaiting code from running inline on whichever
        // thread completes the result.
        Completion = new TaskCompletionSource<ValriLioCommandResult<bool>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal ValriLioUpdateService Service { get; }
    internal ValriLioUpdateNotice Notice { get; }
    internal TaskCompletionSource<ValriLioCommandResult<bool>> Completion { get; }
}

/// <summary>Main-thread notice registry fed by worker-thread update checks.</summary>
internal sealed class ValriLioUpdateInbox
{
    /// <summary>
    /// Filled from any thread and drained only by Pump, so the dictionaries below are touched on
    /// the main thread alone.
    /// </summary>
    private readonly ConcurrentQueue<ValriLioUpdateSubmission> _submissions = new();
    private readonly ConcurrentQueue<ValriLioUpdateService> _removals = new();
    private readonly HashSet<ValriLioUpdateService> _services = [];
    /// <summary>
    /// Keyed by owner id, ignoring case, so "ModA" and "moda" share one row.
    /// </summary>
    private readonly Dictionary<string, (ValriLioUpdateService Service, XWHostUpdateNotice Notice)> _mods =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (XWOfficialModDescriptor Descriptor,
        XWHostUpdateNotice Notice)> _officialMods = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Owners whose own service has stored a result; an active entry here makes ReportOfficial
    /// ignore the built-in report for that same version.
    /// </summary>
    private readonly Dictionary<string, ValriLioUpdateService> _selfChecks =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Installed descriptors from the last ReconcileInstalled; an owner missing here is not checked
    /// against file state.
    /// </summary>
    private readonly Dictionary<string, XWOfficialModDescriptor> _installed =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<IReadOnlyList<ModLoader.LoadedMod>> _loadedMods;
    private XWHostUpdateNotice? _host;

    internal event Action? Changed;
    internal ValriLioUpdateStartupPolicy Startup { get; } = new();
    internal bool HasModNotices => ModCount > 0;
    internal int ModCount => _mods.Count + _officialMods.Count;
    internal int Count => ModCount + (_host is null ? 0 : 1);
    internal bool HasHostNotice => _host is not null;

    internal ValriLioUpdateInbox(Func<IReadOnlyList<ModLoader.LoadedMod>>? loadedMods = null)
        => _loadedMods = loadedMods ?? ModLoader.GetLoadedMods;

    internal void Register(ValriLioUpdateService service) => _services.Add(service);

    internal void Enqueue(ValriLioUpdateSubmission submission) => _submissions.Enqueue(submission);
    internal void EnqueueRemoval(ValriLioUpdateService service) => _removals.Enqueue(service);

    internal void Pump()
    {
        // Drops self-check records of inactive owners first, so their built-in reports are
        // accepted again.
        foreach (string owner in _selfChecks
                     .Where(pair => !pair.Value.OwnerIsActive)
                     .Select(pair => pair.Key)
                     .ToArray())
            _selfChecks.Remove(owner);
        if (_officialMods.Count > 0)
        {
            // Read once per Pump so every official row is judged against the same loaded list.
            IReadOnlyList<ModLoader.LoadedMod> loaded = _loadedMods();
            foreach (string owner in _officialMods
                         .Where(pair => !IsCurrent(pair.Value.Descriptor, loaded))
                         .Select(pair => pair.Key).ToArray())
            {
                _officialMods.Remove(owner);
                NotifyChanged();
            }
        }
        while (_removals.TryDequeue(out ValriLioUpdateService? removed))
        {
            _services.Remove(removed);
            // Removes the row only if this exact service instance wrote it, so a late removal from
            // a replaced service keeps its successor's row.
            if (_mods.TryGetValue(removed.OwnerId, out var row) &&
                ReferenceEquals(row.Service, removed))
            {
                _mods.Remove(removed.OwnerId);
                NotifyChanged();
            }
        }
        // The budget is fixed before draining, so submissions enqueued meanwhile wait for the next
        // Pump; with 300 queued, 256 run now and 44 later.
        int budget = Math.Min(_submissions.Count, 256);
        int processed = 0;
        while (processed++ < budget && _submissions.TryDequeue(out ValriLioUpdateSubmission? submission))
            submission.Service.Accept(submission);
    }

    /// <summary>
    /// Rebuilds installed state from the entry list, then drops official and mod rows that no
    /// longer fit it, raising one Changed at most.
    /// </summary>
    internal void ReconcileInstalled(IReadOnlyList<ValriLioManager.ModEntry> entries)
    {
        _installed.Clear();
        foreach (XWOfficialModDescriptor installed in ValriLioUpdateCheckRequest.InstalledOwners(entries))
            _installed[installed.ModId] = installed;
        bool changed = false;
        // The empty loaded list is enough because IsCurrent reads only the installed state when a
        // package path is set.
        foreach (string owner in _officialMods
                     .Where(pair => pair.Value.Descriptor.PackagePath is not null &&
                                    !IsCurrent(pair.Value.Descriptor, Array.Empty<ModLoader.LoadedMod>()))
                     .Select(pair => pair.Key).ToArray())
            changed |= _officialMods.Remove(owner);
        // A mod row whose installed version differs from the version it was checked at is stale;
        // an owner not installed keeps its row.
        foreach (string owner in _mods
                     .Where(pair => _installed.TryGetValue(pair.Key, out XWOfficialModDescriptor? installed) &&
                                    installed.CurrentVersion != pair.Value.Notice.CurrentVersion)
                     .Select(pair => pair.Key).ToArray())
            changed |= _mods.Remove(owner);
        if (changed) NotifyChanged();
    }

    /// <summary>
    /// A package descriptor is current only when version, submission id, path and hash all match
    /// the installed entry, with path and hash compared ignoring case; other descriptors are judged
    /// by their own IsCurrent against the loaded mods.
    /// </summary>
    private bool IsCurrent(XWOfficialModDescriptor owner, IReadOnlyList<ModLoader.LoadedMod> loaded)
    {
        if (owner.PackagePath is not null)
            return _installed.TryGetValue(owner.ModId, out XWOfficialModDescriptor? installed) &&
                   installed.CurrentVersion == owner.CurrentVersion &&
                   installed.SubmissionId == owner.SubmissionId &&
                   string.Equals(installed.PackagePath, owner.PackagePath,
                       StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(installed.PackageSha256, owner.PackageSha256,
                       StringComparison.OrdinalIgnoreCase);
        return owner.IsCurrent(loaded);
    }

    /// <summary>
    /// Returns whether the visible rows changed and raises no event itself.
    /// </summary>
    internal bool Store(ValriLioUpdateService service, ValriLioUpdateNotice? notice)
    {
        // Installed file state is owned by inventory events; never resurrect a
        // stale worker result after direct file replacement or deletion.
        if (_installed.TryGetValue(service.OwnerId, out XWOfficialModDescriptor? installed) &&
            installed.CurrentVersion != service.CurrentVersion)
            return false;
        // The self-check takes over from any built-in report for this owner, so that row is
        // removed.
        _selfChecks[service.OwnerId] = service;
        bool officialChanged = _officialMods.Remove(service.OwnerId);
        if (notice is null)
            return _mods.Remove(service.OwnerId) | officialChanged;
        XWHostUpdateNotice row = new(
            service.OwnerId, service.DisplayName, service.CurrentVersion,
            notice.LatestVersion, notice.Notes, notice.UpdateUrl,
            false, service.LoadOrder);
        // Value equality of the rows plus the same service means nothing new; only a removed
        // official row counts as a change.
        if (_mods.TryGetValue(service.OwnerId, out var existing) &&
            ReferenceEquals(existing.Service, service) && existing.Notice == row)
            return officialChanged;
        _mods[service.OwnerId] = (service, row);
        return true;
    }

    /// <summary>Publish an exact built-in package version behind the same
    /// inbox snapshot and rendering as Mod checks.</summary>
    internal void ReportOfficial(XWOfficialModDescriptor owner, ValriLioUpdateNotice? notice)
    {
        // Skipped when the descriptor is stale or the mod's own active check already covers this
        // version.
        if (!IsCurrent(owner, _loadedMods()) ||
            (_selfChecks.TryGetValue(owner.ModId, out ValriLioUpdateService? selfCheck) &&
             selfCheck.OwnerIsActive && selfCheck.CurrentVersion == owner.CurrentVersion))
            return;
        if (notice is null)
        {
            if (_officialMods.Remove(owner.ModId)) NotifyChanged();
            return;
        }
        XWHostUpdateNotice row = new(
            owner.ModId, owner.DisplayName, owner.CurrentVersion,
            notice.LatestVersion, notice.Notes, notice.UpdateUrl,
            false, owner.LoadOrder);
        // An identical descriptor and row leave the list unchanged, and no event is raised.
        if (_officialMods.TryGetValue(owner.ModId, out var existing) &&
            existing.Descriptor == owner && existing.Notice == row) return;
        _officialMods[owner.ModId] = (owner, row);
        NotifyChanged();
    }

    internal void ReportHost(
        string currentVersion,
        string? latestVersion,
        string? notes,
        string? url,
        bool available)
    {
        // A URL that is not absolute HTTP or HTTPS is stored as null.
        XWHostUpdateNotice? next = available
            ? new XWHostUpdateNotice(
                "", "游戏本体", currentVersion,
                latestVersion!, notes ?? "", IsWebUrl(url) ? url : null,
                true, -1)
            : null;
        // Record equality keeps repeated identical reports from raising Changed.
        if (_host == next) return;
        _host = next;
        NotifyChanged();
    }

    internal IReadOnlyList<XWHostUpdateNotice> Snapshot(
        ValriLioUpdateScope scope = ValriLioUpdateScope.All)
    {
        // The startup scope shows only the host notice, never mod rows.
        if (scope == ValriLioUpdateScope.Startup)
            return _host is null
                ? Array.Empty<XWHostUpdateNotice>()
                : new[] { _host };
        // Ordered by load order, with ties broken by id ignoring case: orders 2 "b", 1 "c" and 1
        // "A" come out as "A", "c", "b".
        List<XWHostUpdateNotice> rows = _mods.Values.Select(row => row.Notice)
            .Concat(_officialMods.Values.Select(row => row.Notice))
            .OrderBy(row => row.LoadOrder)
            .ThenBy(row => row.ModId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The host row always leads, except in the mod management scope.
        if (_host is not null && scope != ValriLioUpdateScope.ModManagement)
            rows.Insert(0, _host);
        return rows.AsReadOnly();
    }

    internal void NotifyChanged()
    {
        if (Changed is null) return;
        // Each subscriber runs in its own try block, so one that throws is logged as a warning and
        // the rest still run.
        foreach (Delegate subscriber in Changed.GetInvocationList())
        {
            try { ((Action)subscriber)(); }
            catch (Exception exception)
            {
                GD.PushWarning(
                    $"更新列表刷新失败：{exception.GetBaseException().Message}");
            }
        }
    }

    internal void Shutdown()
    {
        // Iterates a copy so services can leave the set while being disposed.
        foreach (ValriLioUpdateService service in _services.ToArray())
            service.Dispose();
        // Drains removals and submissions still queued before the remaining state is cleared.
        Pump();
        _selfChecks.Clear();
        bool changed = _officialMods.Count > 0;
        _officialMods.Clear();
        _installed.Clear();
        if (changed) NotifyChanged();
    }

    /// <summary>
    /// True only for absolute URLs with the http or https scheme; null or relative text gives
    /// false.
    /// </summary>
    internal static bool IsWebUrl(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
           (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// On failure, normalized is null and diagnostic holds the reason; on success, diagnostic is
    /// empty.
    /// </summary>
    internal static bool TryNormalize(
        ValriLioUpdateNotice? notice,
        out ValriLioUpdateNotice normalized,
        out string diagnostic)
    {
        normalized = null!;
        diagnostic = "";
        if (notice is null || string.IsNullOrWhiteSpace(notice.LatestVersion))
            diagnostic = "更新通知必须提供最新版本。";
        else if (!string.IsNullOrWhiteSpace(notice.UpdateUrl) &&
                 !IsWebUrl(notice.UpdateUrl))
            diagnostic = "更新页面必须是 HTTP 或 HTTPS 链接。";
        if (diagnostic.Length != 0) return false;
        // The copy trims the version ("  1.2 " becomes "1.2"), turns null notes into "" and a
        // blank URL into null.
        normalized = notice with
        {
            LatestVersion = notice.LatestVersion.Trim(),
            Notes = notice.Notes ?? "",
            UpdateUrl = string.IsNullOrWhiteSpace(notice.UpdateUrl) ? null : notice.UpdateUrl,
        };
        return true;
    }

    /// <summary>
    /// Process-wide instance reading loaded mods from ModLoader.GetLoadedMods.
    /// </summary>
    internal static ValriLioUpdateInbox Shared { get; } =
        new(loadedMods: null);
}

/// <summary>
/// Coordinates the first menu entry without taking the user's menu from them.
/// </summary>
internal sealed class ValriLioUpdateStartupPolicy
{
    /// <summary>
    /// Set once and never cleared, so the automatic display can happen at most once.
    /// </summary>
    private bool _handled;

    /// <summary>
    /// Returns true only the first time the menu is idle while a host notice exists, and marks the
    /// policy handled.
    /// </summary>
    internal bool TryShowAutomatically(bool menuIdle, bool hasHostNotice)
    {
        if (_handled || !menuIdle || !hasHostNotice) return false;
        MarkShown();
        return true;
    }

    /// <summary>
    /// Called after a manual display too, which then blocks any later automatic one.
    /// </summary>
    internal void MarkShown() => _handled = true;
}
