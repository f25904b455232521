/*
 * Links sun drops to the battle session and producer they came from, and runs mod update checks.
 * ValriLioUpdateCheckRequest collects qualifying mods, either applied runtime mods or installed
 * .pmod packages. It groups them by submission id and version, splits them into batches, and
 * serializes each batch as a JSON body; ReportResponse later checks the matching JSON reply and
 * reports each batched mod to a ValriLioUpdateInbox. ValriLioUpdateService lets a running mod
 * queue its own available or up-to-date reports to that inbox. Each report's task completes when
 * the inbox calls Accept, or is cancelled when the owner ends or the service is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Loader;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using static DALVEVAN.ModEditor.ModSystem.ValriLioExtensions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>不可变的沙盒 Sun 生产关联。</summary>
public readonly struct ValriLioSunSource : IEquatable<ValriLioSunSource>
{
    private readonly ValriLioSunSourceKind _kind;
    private readonly string _modId;
    private readonly Guid _sessionId;
    private readonly string _key;
    /// <summary>
    /// Set to a fresh Guid by the constructor, so two sources built from identical arguments still
    /// compare unequal; only a default value carries Guid.Empty here.
    /// </summary>
    private readonly Guid _instanceId;
    private readonly ValriLioEntityHandle _producer;
    private readonly string _producerContentKey;

    public ValriLioSunSourceKind Kind => _kind;
    public string ModId => _modId;
    public Guid SessionId => _sessionId;
    public string InstanceKey => _key;
    public Guid InstanceId => _instanceId;
    public ValriLioEntityHandle Producer => _producer;
    public string ProducerContentKey => _producerContentKey;

    /// <summary>
    /// Relies on the constructor always assigning a new Guid, so in practice only
    /// default(ValriLioSunSource) reports empty.
    /// </summary>
    public bool IsEmpty => InstanceId == Guid.Empty;

    /// <summary>
    /// Compares against the global session id at read time, so a source recorded in an earlier
    /// battle turns false once that id changes, and an empty source is never current.
    /// </summary>
    public bool IsCurrentBattle => !IsEmpty && SessionId == ValriLioExtensions.SessionId;

    internal ValriLioSunSource(ValriLioSunSourceKind kind, string modId, Guid sessionId, string key,
        ValriLioEntityHandle producer = default, string producerKey = "")
    {
        _kind = kind;
        _modId = modId;
        _sessionId = sessionId;
        _key = key;
        _instanceId = Guid.NewGuid();
        _producer = producer;
        _producerContentKey = producerKey;
    }

    /// <summary>
    /// Returns the empty default when no battle session is active. Otherwise it records the
    /// producer's handle, an empty mod id and the fixed key "production".
    /// </summary>
    internal static ValriLioSunSource FromProducer(TowerDefenseCharacter producer)
    {
        if (ValriLioExtensions.SessionId == Guid.Empty)
            return default;
        // Any producer that is not a TowerDefensePlant is classified as a zombie.
        ValriLioSunSourceKind kind = producer is TowerDefensePlant
            ? ValriLioSunSourceKind.Plant
            : ValriLioSunSourceKind.Zombie;
        return new ValriLioSunSource(kind, "", ValriLioExtensions.SessionId, "production",
            ValriLioCharacters.GetHandle(producer), producer.config?.name ?? "");
    }

    /// <summary>
    /// Produces record-style text such as "ValriLioSunSource { Kind = Plant, ... }". PrintMembers
    /// always returns true, so the space before the closing brace is always written.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("ValriLioSunSource");
        builder.Append(" { ");
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Kind = ");
        builder.Append(Kind.ToString());
        builder.Append(", ModId = ");
        builder.Append(ModId);
        builder.Append(", SessionId = ");
        builder.Append(SessionId.ToString());
        builder.Append(", InstanceKey = ");
        builder.Append(InstanceKey);
        builder.Append(", InstanceId = ");
        builder.Append(InstanceId.ToString());
        builder.Append(", Producer = ");
        builder.Append(Producer.ToString());
        builder.Append(", ProducerContentKey = ");
        builder.Append(ProducerContentKey);
        builder.Append(", IsEmpty = ");
        builder.Append(IsEmpty.ToString());
        builder.Append(", IsCurrentBattle = ");
        builder.Append(IsCurrentBattle.ToString());
        return true;
    }

    public static bool operator ==(ValriLioSunSource left, ValriLioSunSource right) => left.Equals(right);

    public static bool operator !=(ValriLioSunSource left, ValriLioSunSource right) => !(left == right);

    /// <summary>
    /// Every field takes part, including InstanceId, so two values are equal only when they are
    /// copies of the same constructed source; strings use ordinal comparison.
    /// </summary>
    public bool Equals(ValriLioSunSource other) =>
        _kind == other._kind && string.Equals(_modId, other._modId) && _sessionId == other._sessionId
            && string.Equals(_key, other._key) && _instanceId == other._instanceId
            && EqualityComparer<ValriLioEntityHandle>.Default.Equals(_producer, other._producer)
            && string.Equals(_producerContentKey, other._producerContentKey);

    public override bool Equals(object? obj) => obj is ValriLioSunSource other && Equals(other);

    /// <summary>
    /// Hashes the same seven fields that Equals compares, keeping equal values on equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(_kind, _modId, _sessionId, _key, _instanceId, _producer, _producerContentKey);
}

/// <summary>
/// One batched update-check request. It keeps the mods it reported so that the matching response
/// can be mapped back to each of them.
/// </summary>
internal sealed class ValriLioUpdateCheckRequest
{
    internal const string Endpoint = "https://api.modportal.example/check_update_mods";
    /// <summary>
    /// Upper bound on distinct submission ids in one request body, enforced by Batch.
    /// </summary>
    internal const int MaxSubmissionCount = 100;

    internal string Filter { get; }
    internal IReadOnlyList<XWOfficialModDescriptor> ReportedMods { get; }
    internal byte[] Body { get; }

    /// <summary>
    /// Writes {"filter": f, "mods": {submissionId: version, ...}}. Batch never puts two versions of
    /// one submission id in the same request, so DistinctBy only drops repeated same-version
    /// descriptors and keeps JSON property names unique.
    /// </summary>
    private ValriLioUpdateCheckRequest(string filter, List<XWOfficialModDescriptor> owners)
    {
        Filter = filter;
        // Keeps every descriptor, duplicates included, so ReportResponse can report each owning
        // mod separately.
        ReportedMods = owners.AsReadOnly();
        using var stream = new MemoryStream();
        // The inner using block disposes the writer, which flushes it, before stream.ToArray runs;
        // reading the stream earlier could yield a truncated body.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("filter", filter);
            writer.WriteStartObject("mods");
            foreach (XWOfficialModDescriptor owner in owners
                .DistinctBy(owner => owner.SubmissionId))
                writer.WriteString(owner.SubmissionId, owner.CurrentVersion);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        Body = stream.ToArray();
    }

    /// <summary>
    /// Only applied mods pass. They also need no recorded fault in the current session, a valid
    /// post id and a semantic loaded version. When no session is current, the fault check passes
    /// because the null result is not true.
    /// </summary>
    internal static IReadOnlyList<ValriLioUpdateCheckRequest> Create(
        IReadOnlyList<ModLoader.LoadedMod> loaded, string filter = "release")
    {
        if (filter != "release" && filter != "all")
            throw new ArgumentException("筛选必须为 release 或 all。", nameof(filter));
        var owners = new List<XWOfficialModDescriptor>();
        for (int index = 0; index < loaded.Count; index++)
        {
            ModLoader.LoadedMod mod = loaded[index];
            string? postId = mod.Manifest?.PostId;
            if (mod.Applied && (ValriLioRuntimeSession.Current?.Faults.ContainsKey(mod.LoadedId) != true)
                && ValriLioManifest.IsValidPostId(postId) && ValriLioLoadPlanVersion.IsSemanticVersion(mod.LoadedVersion))
            {
                owners.Add(new XWOfficialModDescriptor(mod, mod.Manifest.Author, mod.LoadedId,
                    mod.LoadedVersion,
                    string.IsNullOrWhiteSpace(mod.Manifest.Name) ? mod.LoadedId : mod.Manifest.Name,
                    ValriLioRuntimeSession.Current?.GetUpdateLoadOrder(mod.LoadedId, index) ?? index,
                    postId));
            }
        }
        return Batch(owners, filter);
    }

    /// <summary>
    /// A missing directory yields an empty list. Files are read in ordinal path order for a stable
    /// result. Unreadable packages are skipped, and pending deletes are matched to manifest ids
    /// case-insensitively.
    /// </summary>
    internal static List<ValriLioManager.ModEntry> ReadInstalled(string directory)
    {
        var entries = new List<ValriLioManager.ModEntry>();
        if (!Directory.Exists(directory))
            return entries;
        var pending = ValriLioInstallTransaction.LoadPendingDeletes(directory)
            .Select(item => item.ModId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.EnumerateFiles(directory, "*.pmod")
            .OrderBy(path => path, StringComparer.Ordinal))
            if (ModLoader.TryReadPackageMetadata(file, out ValriLioManifest manifest, out _, out _,
                out _, true, out string packageSha256))
                entries.Add(new ValriLioManager.ModEntry {
                    Id = manifest.Id,
                    Version = manifest.Version,
                    DisplayName = manifest.Name,
                    Manifest = manifest,
                    HasManifest = true,
                    PackagePath = file,
                    PackageSha256 = packageSha256,
                    PendingDelete = pending.Contains(manifest.Id)
                });
        return entries;
    }

    /// <summary>
    /// After filtering, ids are grouped case-insensitively and any id seen more than once is
    /// dropped entirely; "Foo" and "foo" would both be excluded. The Select index, counted over
    /// surviving groups, becomes the load order, and no runtime mod is attached.
    /// </summary>
    internal static IReadOnlyList<XWOfficialModDescriptor> InstalledOwners(
        IReadOnlyList<ValriLioManager.ModEntry> entries)
    {
        return entries.Where(entry => entry.HasManifest && entry.Manifest is not null
                && !entry.PendingDelete
                && !string.IsNullOrEmpty(entry.PackagePath) && !string.IsNullOrEmpty(entry.PackageSha256)
                && ValriLioManifest.IsValidPostId(entry.Manifest.PostId)
                && ValriLioLoadPlanVersion.IsSemanticVersion(entry.Manifest.Version))
            .GroupBy(entry => entry.Id, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .Select((group, index) =>
            {
                ValriLioManager.ModEntry entry = group.Single();
                return new XWOfficialModDescriptor(null, entry.Manifest!.Author, entry.Id,
                    entry.Manifest.Version, string.IsNullOrWhiteSpace(entry.DisplayName)
                        ? entry.Id : entry.DisplayName, index, entry.Manifest.PostId,
                    entry.PackagePath, entry.PackageSha256);
            }).ToArray();
    }

    internal static IReadOnlyList<ValriLioUpdateCheckRequest> CreateInstalled(
        IReadOnlyList<ValriLioManager.ModEntry> entries, string filter = "release")
    {
        if (filter != "release" && filter != "all")
            throw new ArgumentException("筛选必须为 release 或 all。", nameof(filter));
        return Batch(InstalledOwners(entries), filter);
    }

    private static IReadOnlyList<ValriLioUpdateCheckRequest> Batch(
        IReadOnlyList<XWOfficialModDescriptor> owners, string filter)
    {
        var batches = new List<Dictionary<string, List<XWOfficialModDescriptor>>>();
        foreach (var group in owners.GroupBy(owner => (owner.SubmissionId, owner.CurrentVersion)))
        {
            Dictionary<string, List<XWOfficialModDescriptor>>? batch = batches.FirstOrDefault(
                batch => batch.Count < MaxSubmissionCount && !batch.ContainsKey(group.Key.SubmissionId));
            if (batch is null)
                batches.Add(batch = new Dictionary<string, List<XWOfficialModDescriptor>>());
            // Dictionary.Add cannot throw here, because the chosen batch was required not to
            // contain this key.
            batch.Add(group.Key.SubmissionId, group.ToList());
        }
        return batches.Select(batch => new ValriLioUpdateCheckRequest(filter,
            batch.Values.SelectMany(group => group).ToList())).ToArray();
    }

    /// <summary>
    /// Returns false without touching the inbox if the root is not an object, the filter differs
    /// from the one sent, or "mods" is not an object.
    /// </summary>
    internal bool ReportResponse(JsonElement root, ValriLioUpdateInbox inbox)
    {
        if (root.ValueKind != JsonValueKind.Object || !TryString(root, "filter", out string? filter)
            || filter != Filter || !root.TryGetProperty("mods", out JsonElement mods)
            || mods.ValueKind != JsonValueKind.Object)
            return false;
        // Duplicate property names make the reply ambiguous for TryGetProperty, so the whole
        // response is rejected.
        var submissions = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in mods.EnumerateObject())
            if (!submissions.Add(property.Name))
                return false;
        var complete = true;
        foreach (var group in ReportedMods.GroupBy(owner => owner.SubmissionId))
        {
            ValriLioUpdateNotice? notice = null;
            // A submission absent from the reply leaves notice null, so each of its owners is
            // reported with no update.
            if (mods.TryGetProperty(group.Key, out JsonElement item))
            {
                // A malformed entry skips that submission entirely, reporting nothing for its
                // owners, and marks the response incomplete while other submissions are still
                // processed.
                if (item.ValueKind != JsonValueKind.Object || !TryString(item, "newVersion", out string? latest)
                    || !ValriLioLoadPlanVersion.IsSemanticVersion(latest)
                    || !TryString(item, "updateInfo", out string? notes))
                {
                    complete = false;
                    continue;
                }
                notice = new ValriLioUpdateNotice(latest, notes, $"https://www.modportal.example/mods/{group.Key}");
            }
            foreach (XWOfficialModDescriptor owner in group)
            {
                // The range "(current,)" in interval notation covers versions above the owner's
                // current one. With current 1.2.0, a reply of 1.2.0 reports null, while 1.3.0
                // reports the notice.
                bool selfHandled = notice != null && ValriLioLoadPlanVersion.Matches(new ValriLioDependency {
                    VersionRange = $"({owner.CurrentVersion},)"
                }, notice.LatestVersion);
                inbox.ReportOfficial(owner, selfHandled ? notice : null);
            }
        }
        return complete;
    }

    /// <summary>
    /// Yields false and a null value for a missing property or any non-string kind, JSON null
    /// included.
    /// </summary>
    private static bool TryString(JsonElement item, string name, [NotNullWhen(true)] out string? value)
    {
        value = null;
        if (!item.TryGetProperty(name, out JsonElement property) || property.ValueKind != JsonValueKind.String)
            return false;
        try
        {
            value = property.GetString();
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}

/// <summary>不可变的沙盒内更新通知载荷。</summary>
public sealed record ValriLioUpdateNotice(
    string LatestVersion,
    string Notes = "",
    string? UpdateUrl = null);

/// <summary>提交更新通知。</summary>
public sealed class ValriLioUpdateService : IDisposable
{
    /// <summary>
    /// The session this service was created in; the service stops accepting reports once another
    /// session becomes current.
    /// </summary>
    private readonly ValriLioRuntimeSession _session;
    private readonly ValriLioUpdateInbox _inbox;
    private readonly object _gate = new();
    /// <summary>
    /// Submissions queued but not yet accepted. Dispose uses it to cancel their tasks, and Accept
    /// uses it to ignore ones already settled.
    /// </summary>
    private readonly HashSet<ValriLioUpdateSubmission> _pending = new();
    private bool _ended;

    internal string OwnerId { get; }
    internal string DisplayName { get; }
    internal string CurrentVersion { get; }
    internal int LoadOrder { get; }
    internal bool OwnerIsActive =>
        ReferenceEquals(_session, ValriLioRuntimeSession.Current) && _session.IsOwnerActive(OwnerId);

    /// <summary>
    /// Must run on the host thread. It throws unless the given session is current and the owner is
    /// active, then registers with the inbox and subscribes to OwnerEnding, which Dispose undoes.
    /// </summary>
    internal ValriLioUpdateService(ValriLioRuntimeSession session, string owner, string name,
        string version, int loadOrder, ValriLioUpdateInbox inbox)
    {
        EnsureHostThread();
        if (session == null || !ReferenceEquals(session, ValriLioRuntimeSession.Current)
            || !session.IsOwnerActive(owner))
            throw new InvalidOperationException("更新通知仅在正式加载的 Mod 运行会话中可用。");

        _session = session;
        _inbox = inbox;
        OwnerId = owner;
        DisplayName = string.IsNullOrWhiteSpace(name) ? owner : name;
        CurrentVersion = version;
        LoadOrder = loadOrder;
        _inbox.Register(this);
        ValriLioExtensions.OwnerEnding += OwnerEnding;
    }

    /// <summary>
    /// Once ended, the returned task is already cancelled. An invalid notice is rejected at once
    /// and never queued. Otherwise the task stays pending until the inbox calls Accept or the
    /// service is disposed.
    /// </summary>
    public Task<ValriLioCommandResult<bool>> ReportAvailableAsync(ValriLioUpdateNotice notice)
    {
        lock (_gate)
        {
            if (_ended)
                return Task.FromResult(Cancelled());
            if (!ValriLioUpdateInbox.TryNormalize(notice, out ValriLioUpdateNotice normalized, out string error))
                return Task.FromResult(new ValriLioCommandResult<bool>(
                    ValriLioCommandStatus.Rejected, false, error));
            var submission = new ValriLioUpdateSubmission(this, normalized);
            _pending.Add(submission);
            _inbox.Enqueue(submission);
            return submission.Completion.Task;
        }
    }

    /// <summary>
    /// Queues a submission with a null notice, which the inbox treats as an up-to-date report.
    /// </summary>
    public Task<ValriLioCommandResult<bool>> ReportUpToDateAsync()
    {
        lock (_gate)
        {
            if (_ended)
                return Task.FromResult(Cancelled());
            var submission = new ValriLioUpdateSubmission(this, null);
            _pending.Add(submission);
            _inbox.Enqueue(submission);
            return submission.Completion.Task;
        }
    }

    /// <summary>
    /// Runs when the inbox processes a submission. Remove failing means it was already cancelled by
    /// Dispose, so nothing is completed twice.
    /// </summary>
    internal void Accept(ValriLioUpdateSubmission submission)
    {
        bool changed = false;
        lock (_gate)
        {
            if (!_pending.Remove(submission))
                return;
            // Session and owner are checked again because they may have changed between Enqueue
            // and Accept.
            if (_ended || !ReferenceEquals(_session, ValriLioRuntimeSession.Current)
                || !_session.IsOwnerActive(OwnerId))
            {
                submission.Completion.TrySetResult(Cancelled());
                return;
            }
            changed = _inbox.Store(this, submission.Notice!);
            submission.Completion.TrySetResult(new ValriLioCommandResult<bool>(
                ValriLioCommandStatus.Completed, true, ""));
        }
        // NotifyChanged runs after the lock is released, so listeners run without _gate held, and
        // only when Store reported a change.
        if (changed)
            _inbox.NotifyChanged();
    }

    private static ValriLioCommandResult<bool> Cancelled() => new(ValriLioCommandStatus.Cancelled, false,
        "Mod 运行会话已结束，更新通知未接收。");

    /// <summary>
    /// Owner ids match case-insensitively; the matching owner's ending disposes this service.
    /// </summary>
    private void OwnerEnding(string owner)
    {
        if (string.Equals(owner, OwnerId, StringComparison.OrdinalIgnoreCase))
            Dispose();
    }

    /// <summary>
    /// Repeat calls return early. Pending tasks are cancelled under the lock; the unsubscribe and
    /// the inbox removal happen after it is released. Later Accept calls find _pending empty and
    /// return.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_ended)
                return;
            _ended = true;
            foreach (ValriLioUpdateSubmission pending in _pending)
                pending.Completion.TrySetResult(Cancelled());
            _pending.Clear();
        }
        ValriLioExtensions.OwnerEnding -= OwnerEnding;
        _inbox.EnqueueRemoval(this);
    }
}
