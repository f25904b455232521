/*
 * Builds a read-only list model of mod entries for a management view. Each entry's validation
 * issues are merged with runtime, apply and settings diagnostics, and the reasons a restart is
 * still needed are collected. Match filters items by search terms, an exact id and a Filter value.
 * Find locates an item by the entry's id plus package path. Evidence turns a set of entries into
 * one sorted string of their key fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALVEVAN.ModEditor.ModSystem.Validation;

namespace DALVEVAN.ModEditor.ModSystem;

internal sealed class ValriLioPlayerManagementState
{
    internal ValriLioPlayerManagementState(IEnumerable<ValriLioManager.ModEntry> entries, IEnumerable<XWValidationIssue> issues, bool orderChanged = false, Func<ValriLioManager.ModEntry, ValriLioSettingsService.PendingState>? readSettings = null)
    {
        OrderChanged = orderChanged;
        // The issues are read into an array once, because they are scanned again for every entry.
        var allIssues = issues.ToArray();
        Items = entries.Select(entry =>
        {
            // An issue belongs to an entry when its AffectedModIds holds the entry id, ignoring
            // case; a null list matches nothing.
            var problems = allIssues.Where(issue => (issue.AffectedModIds ?? new List<string>()).Contains(entry.Id, StringComparer.OrdinalIgnoreCase)).ToList();
            void Add(string? message, XWValidationIssue.Severity severity = XWValidationIssue.Severity.Error)
            {
                // Blank messages are dropped, and every added issue gets the RuntimeLoadFailed
                // code whatever its severity.
                if (!string.IsNullOrWhiteSpace(message)) problems.Add(new XWValidationIssue { Code = XWValidationIssue.IssueCode.RuntimeLoadFailed, Level = severity, Message = message, AffectedModIds = new List<string> { entry.Id } });
            }

            Add(entry.Diagnostic);
            // The generic reimport message is added only when no diagnostic already explains the
            // missing manifest.
            if (!entry.HasManifest && string.IsNullOrWhiteSpace(entry.Diagnostic)) Add("安装包缺失或清单无效，请重新导入。");
            if (entry.Enabled) Add(entry.LastApplyFailure);
            // The state text becomes an error only when no apply-failure text has already
            // described it.
            if (entry.EffectiveState is "加载失败" or "回滚受阻" && string.IsNullOrWhiteSpace(entry.LastApplyFailure)) Add(entry.EffectiveState);
            var reasons = new List<string>();
            // A pending delete takes the place of any enable/load mismatch reason.
            if (entry.PendingDelete) reasons.Add("重启后删除安装包");
            else if (entry.Enabled != entry.Loaded) reasons.Add(entry.Enabled ? "下次启动请求启用" : "重启后停用");
            if (entry.EffectiveState == "已加载旧版本") reasons.Add("重启后使用已安装的新包");
            if (entry.HasManifest && entry.Manifest is not null)
            {
                // A supplied readSettings callback replaces the default pending-state reader.
                var settings = readSettings?.Invoke(entry) ?? ValriLioSettingsService.ReadPendingState(entry.Manifest, entry.PackageSha256);
                Add(settings.Diagnostic, XWValidationIssue.Severity.Warning);
                // This is skipped when the old-version state already added the same reason.
                if (settings.PackageChanged && entry.EffectiveState != "已加载旧版本") reasons.Add("重启后使用已安装的新包");
                if (settings.ApplyFailed) { reasons.Add("配置应用失败，需要重启"); Add("配置已保存，但 Mod 应用配置时出错，请重启游戏。"); }
                foreach (var key in settings.ChangedKeys)
                {
                    // When there is no matching setting or its label is blank, the raw key is
                    // shown.
                    var setting = entry.Manifest.Settings.Find(item => item.Key == key);
                    var name = string.IsNullOrWhiteSpace(setting?.Label) ? key : setting!.Label;
                    reasons.Add($"配置待生效：{name}");
                }
            }
            // Issues are de-duplicated by code, level and message, then sorted from highest
            // severity down. OrderPending is set only for entries that are both enabled and
            // loaded.
            return new Item(entry, string.Join(' ', entry.DisplayName, entry.Id, entry.Manifest?.Author), reasons.AsReadOnly(), problems.DistinctBy(issue => (issue.Code, issue.Level, issue.Message)).OrderByDescending(issue => issue.Level).ToArray(), orderChanged && entry.Enabled && entry.Loaded);
        }).ToArray().AsReadOnly();
    }

    internal IReadOnlyList<Item> Items { get; }
    internal bool OrderChanged { get; }
    /// <summary>
    /// Ids are counted once each, ignoring case, so two pending packages with one id count as 1; a
    /// changed order adds 1 more.
    /// </summary>
    internal int PendingCount => Items.Where(item => item.PendingReasons.Count > 0).Select(item => item.Entry.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() + (OrderChanged ? 1 : 0);
    internal IReadOnlyList<Item> Match(string query, Filter filter, string? exactId = null)
    {
        // A null separator splits on whitespace. Every term must appear in SearchText, so an empty
        // query matches all items.
        var terms = (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return Items.Where(item => (exactId is null || string.Equals(exactId, item.Entry.Id, StringComparison.OrdinalIgnoreCase)) && terms.All(t => item.SearchText.Contains(t, StringComparison.OrdinalIgnoreCase)) && filter switch { Filter.Enabled => item.Entry.Enabled, Filter.Running => item.Entry.Loaded, Filter.Pending => item.Pending, Filter.Problems => item.HasProblems, _ => true }).ToArray();
    }
    internal Item? Find(ValriLioManager.ModEntry? entry) => entry is null ? null : Items.FirstOrDefault(item => Key(item.Entry).Equals(Key(entry), StringComparison.OrdinalIgnoreCase));
    internal static string Key(ValriLioManager.ModEntry? entry) => entry is null ? "" : $"{entry.Id}\n{entry.PackagePath}";
    internal static string Evidence(IEnumerable<ValriLioManager.ModEntry> entries) => string.Join('\n', entries.OrderBy(Key, StringComparer.OrdinalIgnoreCase).Select(entry => $"{Key(entry)}\0{entry.PackageSha256}\0{entry.Enabled}\0{entry.PendingDelete}\0{entry.HasManifest}\0{entry.Diagnostic}"));
    internal sealed record Item(ValriLioManager.ModEntry Entry, string SearchText, IReadOnlyList<string> PendingReasons, IReadOnlyList<XWValidationIssue> Issues, bool OrderPending)
    {
        internal bool Pending => PendingReasons.Count > 0 || OrderPending;
        /// <summary>
        /// Issues at Info level never count as problems.
        /// </summary>
        internal bool HasProblems => Issues.Any(issue => issue.Level != XWValidationIssue.Severity.Info);
    }
    internal enum Filter { All, Enabled, Running, Pending, Problems }
}
