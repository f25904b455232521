/*
 * Checks version strings against the SemVer grammar, orders two versions by SemVer precedence and
 * tests whether a version lies inside a dependency's range. Matches first requires a valid
 * candidate. It then reads the range as empty, as a bare version, as an exact bracket or as a
 * two-sided interval, and uses Compare for every bound test. Compare assumes both inputs already
 * passed IsSemanticVersion, since it parses the core numbers with long.Parse.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Semantic versions (2.0.0) and the interval ranges that dependencies name.</summary>
internal static class ValriLioLoadPlanVersion
{
    private static readonly Regex SemVer = new(
        @"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-((?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9]\d*|\d*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
        RegexOptions.CultureInvariant);

    internal static bool IsSemanticVersion(string? value) => value is not null && SemVer.IsMatch(value);

    /// <summary>
    /// An empty range accepts any version and a bare version means "at least"; otherwise "[" and
    /// "]" include a bound, "(" and ")" exclude it, and an empty side is unbounded. "[1.0.0]" is exact.
    /// </summary>
    internal static bool Matches(ValriLioDependency dependency, string version)
    {
        // A null range counts as empty, and surrounding spaces are ignored.
        string range = (dependency.VersionRange ?? "").Trim();
        // An invalid candidate never matches, not even an empty range.
        if (!IsSemanticVersion(version)) return false;
        if (range.Length == 0) return true;
        // A bare version is a lower bound: "1.2.0" accepts 1.2.0 and 2.0.0 but rejects 1.1.9.
        if (IsSemanticVersion(range)) return Compare(version, range) >= 0;
        // Any other range must be at least three characters long and bracketed on both ends, or it
        // is rejected.
        if (range.Length < 3 || range[0] is not ('[' or '(') || range[^1] is not (']' or ')')) return false;
        string[] bounds = range[1..^1].Split(',');
        // A single bound without a comma is accepted only as an inclusive exact match, so
        // "(1.0.0)" never matches.
        if (bounds.Length == 1)
            return range[0] == '[' && range[^1] == ']' && IsSemanticVersion(bounds[0].Trim()) && Compare(version, bounds[0].Trim()) == 0;
        if (bounds.Length != 2) return false;
        string low = bounds[0].Trim(), high = bounds[1].Trim();
        // Example: "[1.0.0,2.0.0)" accepts 1.0.0 and 1.5.0, and the exclusive high check below
        // rejects 2.0.0. A bound that is not a valid version rejects every candidate.
        if (low.Length > 0 && (!IsSemanticVersion(low) || (range[0] == '[' ? Compare(version, low) < 0 : Compare(version, low) <= 0))) return false;
        if (high.Length > 0 && (!IsSemanticVersion(high) || (range[^1] == ']' ? Compare(version, high) > 0 : Compare(version, high) >= 0))) return false;
        // "(,)" has both sides empty and is rejected rather than read as unbounded.
        return low.Length > 0 || high.Length > 0;
    }

    /// <summary>SemVer precedence: build metadata is ignored and a pre-release sorts before its release.</summary>
    internal static int Compare(string left, string right)
    {
        static (long[] Core, string[] Pre) Parse(string value)
        {
            // Build metadata is cut off first, so "1.0.0+build" and "1.0.0" compare equal.
            string plain = value.Split('+')[0];
            int dash = plain.IndexOf('-');
            string core = dash < 0 ? plain : plain[..dash];
            return (core.Split('.').Select(long.Parse).ToArray(), dash < 0 ? [] : plain[(dash + 1)..].Split('.'));
        }
        var (a, b) = (Parse(left), Parse(right));
        for (int index = 0; index < 3; index++)
            if (a.Core[index] != b.Core[index]) return a.Core[index].CompareTo(b.Core[index]);
        // If either side has no pre-release, the side without one sorts higher: 1.0.0 >
        // 1.0.0-alpha. If both have none, the result is 0.
        if (a.Pre.Length == 0 || b.Pre.Length == 0) return b.Pre.Length.CompareTo(a.Pre.Length);
        for (int index = 0; index < Math.Min(a.Pre.Length, b.Pre.Length); index++)
        {
            bool numericA = long.TryParse(a.Pre[index], out long x), numericB = long.TryParse(b.Pre[index], out long y);
            // Numeric identifiers sort below alphanumeric ones, and two alphanumeric identifiers
            // compare by ordinal text.
            int order = numericA && numericB ? x.CompareTo(y) : numericA ? -1 : numericB ? 1 : string.CompareOrdinal(a.Pre[index], b.Pre[index]);
            if (order != 0) return order;
        }
        // When all shared identifiers are equal, the longer list sorts higher: 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return a.Pre.Length.CompareTo(b.Pre.Length);
    }
}
