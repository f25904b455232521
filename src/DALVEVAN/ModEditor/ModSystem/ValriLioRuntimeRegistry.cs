/*
 * Holds the content each loaded mod registers, grouped by category and keyed by owner plus runtime
 * key, and decides which registration of a runtime key wins. BeginRegistration clears everything.
 * ConfigureOrder supplies each mod's load position, and Register accepts entries only until
 * FreezeStructure is called. After each change MarkEffective flags the registration with the
 * highest order for that key, and TryResolve returns only the flagged entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Content that the loaded mods register for this runtime session (characters, levels, ...).
/// For one runtime key the registration of the mod loaded last is the effective one.
/// </summary>
internal static class ValriLioRuntimeRegistry
{
    internal sealed class Registration
    {
        internal ValriLioContentId ContentId { get; init; } = null!;
        internal string OwnerMod { get; init; } = "";
        internal object Value { get; init; } = null!;
        internal int Order { get; init; }
        /// <summary>A registration under the built-in provider replaces a game content key.</summary>
        internal bool IsOverride => ContentId.IsBuiltIn;
        internal bool IsEffective { get; set; }
    }

    /// <summary>
    /// Maps a category to its "owner/runtimeKey" entries. Two mods can hold the same runtime key,
    /// but a single mod can hold it only once.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Registration>> Categories = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps owner id to load position; Register rejects any owner that is not in it.
    /// </summary>
    private static IReadOnlyDictionary<string, int> _order = new Dictionary<string, int>();
    private static bool _frozen;

    internal static string NormalizeCategory(string category) => category.ToLowerInvariant();

    internal static void BeginRegistration()
    {
        Categories.Clear();
        _frozen = false;
    }

    internal static void ConfigureOrder(IReadOnlyDictionary<string, int> order) => _order = order;

    internal static void FreezeStructure() => _frozen = true;

    internal static Dictionary<string, Dictionary<string, Registration>> GetRegistrations() => Categories;

    internal static void Register(string owner, ValriLioContentId id, object value)
    {
        if (_frozen) throw new InvalidOperationException("Mod 内容结构已冻结。");
        if (!id.IsValid || value is null) throw new ArgumentException("Invalid content registration: " + id);
        if (!_order.TryGetValue(owner, out int order)) throw new InvalidOperationException($"Mod '{owner}' 不在当前加载计划中。");
        if (!Categories.TryGetValue(id.Category, out var entries)) Categories[id.Category] = entries = new(StringComparer.Ordinal);
        // The owner part is lower-cased, so one mod registering a key twice under differently
        // cased ids still counts as a duplicate.
        string key = $"{owner.ToLowerInvariant()}/{id.RuntimeKey}";
        if (entries.ContainsKey(key)) throw new InvalidOperationException("Duplicate content registration: " + id);
        entries[key] = new Registration { ContentId = id, OwnerMod = owner, Value = value, Order = order };
        MarkEffective(entries, id.RuntimeKey);
    }

    private static void MarkEffective(Dictionary<string, Registration> entries, string runtimeKey)
    {
        // Example: mods with orders 1 and 3 both register "hero"; only the order-3 registration is
        // flagged effective.
        var same = entries.Values.Where(item => item.ContentId.RuntimeKey == runtimeKey).OrderBy(item => item.Order).ToArray();
        foreach (var item in same) item.IsEffective = ReferenceEquals(item, same[^1]);
    }

    /// <summary>Drops what a failed or ending mod registered; an earlier mod's registration of the same key becomes effective again.</summary>
    internal static void RemoveOwner(string owner)
    {
        foreach (var entries in Categories.Values)
            foreach (var pair in entries.Where(pair => string.Equals(pair.Value.OwnerMod, owner, StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                entries.Remove(pair.Key);
                // Re-marking after each removal lets the highest remaining order for that key
                // become effective again.
                MarkEffective(entries, pair.Value.ContentId.RuntimeKey);
            }
    }

    internal static bool TryResolve(string category, string runtimeKey, out Registration registration)
    {
        // Within a category at most one registration per runtime key is flagged, so the first
        // flagged match is the winner. A missing category or key leaves null and returns false.
        registration = Categories.GetValueOrDefault(NormalizeCategory(category))?.Values
            .FirstOrDefault(item => item.IsEffective && item.ContentId.RuntimeKey == runtimeKey)!;
        return registration is not null;
    }
}
