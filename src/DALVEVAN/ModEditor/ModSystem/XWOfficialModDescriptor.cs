/*
 * Builds the outgoing headers that report the applied mod set with a server update request, and
 * keeps a descriptor for each mod actually listed. Create takes the applied mods that have no
 * fault recorded in the current session, skips those whose author, id or version fail validation,
 * and joins each escaped "author:id@version" entry with ", " until the 512-character limit is
 * reached. Any mod headers already present in the input are dropped, then fresh mods and count
 * headers are appended. A descriptor can later be checked with IsCurrent against a newer load
 * list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem
{
    /// <summary>
    /// An applied mod that was reported with a server update request.
    /// </summary>
    internal sealed record XWOfficialModDescriptor(
        ModLoader.LoadedMod Owner,
        string Author,
        string ModId,
        string CurrentVersion,
        string DisplayName,
        int LoadOrder,
        string SubmissionId = null,
        string PackagePath = null,
        string PackageSha256 = null)
    {
        /// <summary>
        /// True only while the same mod object is still applied and in the given list, still
        /// reports this id and version, and still has the recorded submission id when one was set,
        /// with no fault recorded under this id.
        /// </summary>
        internal bool IsCurrent(IReadOnlyList<ModLoader.LoadedMod> loaded) =>
            Owner != null &&
            Owner.Applied &&
            loaded.Contains(Owner) &&
            Owner.LoadedId == ModId &&
            Owner.LoadedVersion == CurrentVersion &&
            (SubmissionId == null || Owner.Manifest?.PostId == SubmissionId) &&
            ValriLioRuntimeSession.Current?.Faults.ContainsKey(ModId) != true;
    }

    /// <summary>
    /// Request headers that report the applied mod set with a server update request:
    /// X-DALVEVAN-Client-Mods:author:modId@version, ...
    /// X-DALVEVAN-Client-Mods-Length:count
    /// </summary>
    internal sealed class XWOfficialModUpdateRequest
    {
        internal const string ModsHeader = "X-DALVEVAN-Client-Mods";
        internal const string CountHeader = "X-DALVEVAN-Client-Mods-Length";
        /// <summary>
        /// Limit on the joined mods value only; the header name and "Client-Mods:" prefix are not
        /// counted.
        /// </summary>
        internal const int MaxHeaderLength = 512;

        internal string[] Headers { get; }
        internal string Mods { get; }
        internal int LoadedCount { get; }
        internal IReadOnlyList<XWOfficialModDescriptor> ReportedMods { get; }

        private XWOfficialModUpdateRequest(
            string[] headers,
            string mods,
            int count,
            IReadOnlyList<XWOfficialModDescriptor> reported)
        {
            Headers = headers;
            Mods = mods;
            LoadedCount = count;
            ReportedMods = reported;
        }

        internal static XWOfficialModUpdateRequest Capture(string[] headers) =>
            Create(headers, ModLoader.GetLoadedMods());

        internal static XWOfficialModUpdateRequest Create(string[] headers,
            IReadOnlyList<ModLoader.LoadedMod> loaded)
        {
            // Index positions in this filtered array, not in the full load list, become the
            // default load order below.
            var official = loaded.Where(mod => mod.Applied &&
                ValriLioRuntimeSession.Current?.Faults.ContainsKey(mod.LoadedId) != true).ToArray();
            var values = new StringBuilder(MaxHeaderLength);
            var reported = new List<XWOfficialModDescriptor>();
            for (var index = 0; index < official.Length; index++)
            {
                var mod = official[index];
                var author = mod.Manifest?.Author;
                var id = mod.LoadedId;
                var version = mod.LoadedVersion;
                // Failing mods are skipped without ending the loop, so later valid mods are still
                // reported.
                if (!ValriLioMetadataValidation.TryValidate(author, id, version, out _)) continue;
                var item = $"{Uri.EscapeDataString(author)}:{Uri.EscapeDataString(id)}@{Uri.EscapeDataString(version)}";
                var separatorLength = values.Length == 0 ? 0 : 2;
                // Stops at the first entry that does not fit, so shorter entries after it are
                // never tried; with 500 characters written, an 11-character item gives 500 + 2 +
                // 11 = 513, which exceeds 512.
                if (values.Length + separatorLength + item.Length > MaxHeaderLength) break;
                if (separatorLength != 0) values.Append(", ");
                values.Append(item);
                var name = string.IsNullOrWhiteSpace(mod.Manifest?.Name) ? id : mod.Manifest.Name;
                // Falls back to the filtered index when no session exists or it returns null.
                var order = ValriLioRuntimeSession.Current?.GetUpdateLoadOrder(id, index) ?? index;
                reported.Add(new XWOfficialModDescriptor(mod, author, id, version, name, order));
            }
            // A null header array is treated as empty, so the result always holds at least the two
            // mod headers.
            var withoutModHeaders = (headers ?? Array.Empty<string>()).Where(header => !IsModHeader(header)).ToList();
            var upstream = values.ToString();
            withoutModHeaders.Add($"{ModsHeader}:{upstream}");
            // Carries the count of applied, non-faulted mods, which can be larger than the number
            // of entries in the mods value when some are skipped or cut off.
            withoutModHeaders.Add($"{CountHeader}:{official.Length.ToString(CultureInfo.InvariantCulture)}");
            return new XWOfficialModUpdateRequest(withoutModHeaders.ToArray(), upstream, official.Length, reported.AsReadOnly());
        }

        private static bool IsModHeader(string header)
        {
            // Matches by name before the first colon, trimmed and case-insensitive; a null header
            // or one without a colon is kept.
            var separator = header?.IndexOf(':') ?? -1;
            if (separator < 0) return false;
            var name = header[..separator].Trim();
            return name.Equals(ModsHeader, StringComparison.OrdinalIgnoreCase) ||
                name.Equals(CountHeader, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsValidVersion(string value) =>
            ValriLioMetadataValidation.IsValidVersion(value);
    }
}
