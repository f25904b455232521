using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Saved mod settings (one JSON file per mod) and the values the running mods applied at load, so
/// the management list can tell which saved changes wait for a restart.
/// </summary>
internal static class ValriLioSettingsService
{
    /// <summary>
    /// Diagnostic comes from reading the file. PackageChanged means the installed hash differs from
    /// the applied one, and ApplyFailed comes from the loader. ChangedKeys lists the keys whose
    /// saved value differs from the applied value.
    /// </summary>
    internal sealed record PendingState(string Diagnostic, bool PackageChanged, bool ApplyFailed, IReadOnlyList<string> ChangedKeys);

    private sealed record Applied(string PackageSha256, IReadOnlyDictionary<string, object> Values, bool Failed);

    /// <summary>
    /// Filled only in memory by MarkApplied, so it covers only the mods started by this process.
    /// </summary>
    private static readonly Dictionary<string, Applied> AppliedValues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The mod id is lower-cased, so ids differing only in case share one file.
    /// </summary>
    private static string PathOf(string modId) => Godot.ProjectSettings.GlobalizePath($"user://mod_settings/{modId.ToLowerInvariant()}.json");

    /// <summary>Converts input (a JSON value, text typed by the user, or an already typed value) to the setting's type.</summary>
    internal static bool TryValue(ValriLioSettingDefinition item, object? value, out object? result)
    {
        result = null;
        // JSON is turned into plain values first. Numbers always become double, and arrays become
        // string arrays only when every element is a string. Anything else becomes null, which no
        // case accepts.
        if (value is JsonElement json)
            value = json.ValueKind switch
            {
                JsonValueKind.True or JsonValueKind.False => json.GetBoolean(),
                JsonValueKind.Number => json.GetDouble(),
                JsonValueKind.String => json.GetString(),
                JsonValueKind.Array when json.EnumerateArray().All(x => x.ValueKind == JsonValueKind.String) => json.EnumerateArray().Select(x => x.GetString()!).ToArray(),
                _ => null,
            };
        switch (item.Type)
        {
            case "bool" when value is bool flag:
                result = flag;
                return true;
            // Numbers come from any numeric type, or from text parsed in the current culture, so
            // "1,5" reads as 1.5 where that culture uses a decimal comma.
            case "int" or "float":
                double number = value switch
                {
                    double d => d, int i => i, long l => l, float f => f,
                    string text when double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double parsed) => parsed,
                    _ => double.NaN,
                };
                // NaN from unconvertible input fails here, as do values outside Min or Max; both
                // bounds are inclusive.
                if (!double.IsFinite(number) || item.Min is { } min && number < min || item.Max is { } max && number > max) return false;
                // An int must be whole and fit in Int32: 3.0 passes as 3, and 3.5 is rejected.
                if (item.Type == "int" && (Math.Truncate(number) != number || number < int.MinValue || number > int.MaxValue)) return false;
                result = item.Type == "int" ? (object)(int)number : number;
                return true;
            case "string" when value is string text:
                result = text;
                return true;
            case "enum" when value is string option && item.Options.Any(x => x.Value == option):
                result = option;
                return true;
            case "multienum" when value is IEnumerable<string> options:
                var selected = options.ToArray();
                // A multienum fails on duplicates, on unknown options, or on a count outside
                // MinSelected to MaxSelected. With neither bound set, anything from 0 to all
                // options is allowed.
                if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Length || !selected.All(x => item.Options.Any(o => o.Value == x))
                    || selected.Length < (item.MinSelected ?? 0) || selected.Length > (item.MaxSelected ?? item.Options.Count)) return false;
                // Stored as a read-only list, so ValuesEqual compares it element by element.
                result = Array.AsReadOnly(selected);
                return true;
            case "color" when value is Godot.Color color:
                result = color;
                return true;
            // Only #RRGGBB or #RRGGBBAA text is accepted before it reaches Color.FromHtml.
            case "color" when value is string html && System.Text.RegularExpressions.Regex.IsMatch(html, "^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"):
                result = Godot.Color.FromHtml(html);
                return true;
        }
        return false;
    }

    internal static bool ValuesEqual(object? left, object? right)
        => left is IReadOnlyList<string> a && right is IReadOnlyList<string> b ? a.SequenceEqual(b, StringComparer.Ordinal) : Equals(left, right);

    /// <summary>Defaults come from the manifest; a missing or invalid default falls back to the type's plain value.</summary>
    internal static Dictionary<string, object> Defaults(IEnumerable<ValriLioSettingDefinition> definitions)
        => definitions.Where(item => !item.IsDisplay).ToDictionary(item => item.Key, item => TryValue(item, item.Default, out var value) ? value! : item.Type switch
        {
            "bool" => false,
            "int" => (int)Math.Clamp(0, item.Min ?? int.MinValue, item.Max ?? int.MaxValue),
            "float" => Math.Clamp(0, item.Min ?? double.MinValue, item.Max ?? double.MaxValue),
            "enum" => item.Options.FirstOrDefault()?.Value ?? "",
            "multienum" => Array.AsReadOnly(item.Options.Take(item.MinSelected ?? 0).Select(x => x.Value).ToArray()),
            "color" => Godot.Colors.White,
            _ => "",
        }, StringComparer.Ordinal);

    /// <summary>Saved values over the defaults; a value that no longer fits its setting is reported and replaced.</summary>
    internal static Dictionary<string, object> ReadSaved(ValriLioManifest manifest, out string diagnostic)
    {
        diagnostic = "";
        // Starting from the defaults gives a value to settings that are missing from the file or
        // new in the manifest.
        var values = Defaults(manifest.Settings);
        string path = PathOf(manifest.Id);
        // If there is no file yet, the defaults are returned with no diagnostic.
        if (!File.Exists(path)) return values;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var item in manifest.Settings.Where(item => !item.IsDisplay))
                if (document.RootElement.TryGetProperty(item.Key, out var saved))
                {
                    // An invalid saved value keeps its default. When several values are invalid,
                    // only the last one is named in the diagnostic.
                    if (TryValue(item, saved, out var value)) values[item.Key] = value!;
                    else diagnostic = $"配置“{ValriLioSettingsDraft.DisplayName(item)}”的保存值无效，已使用默认值。";
                }
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException)
        {
            // Reached for unreadable text, for invalid JSON and for a root that is not an object,
            // where TryGetProperty throws InvalidOperationException.
            diagnostic = "配置文件无法读取，已使用默认值：" + error.Message;
        }
        return values;
    }

    internal static ValriLioSettingsSaveResult Save(ValriLioManifest manifest, IReadOnlyDictionary<string, object> values)
    {
        string path = PathOf(manifest.Id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Colors are written as "#" plus RGBA hex, which TryValue's color pattern reads back;
        // other values are serialized as they are.
        var plain = values.ToDictionary(pair => pair.Key, pair => pair.Value is Godot.Color color ? "#" + color.ToHtml(true) : pair.Value);
        File.WriteAllText(path, JsonSerializer.Serialize(plain));
        // A restart is reported only when this mod has an applied record and some saved value
        // differs from it. Keys missing from the applied values compare against null.
        bool restart = AppliedValues.TryGetValue(manifest.Id, out var applied) && values.Any(pair => !ValuesEqual(pair.Value, applied.Values.GetValueOrDefault(pair.Key)));
        return new(restart ? "配置已保存，重启游戏后生效。" : "配置已保存。", restart);
    }

    /// <summary>Called by the loader with the values a mod started with.</summary>
    internal static void MarkApplied(ValriLioManifest manifest, string packageSha256, IReadOnlyDictionary<string, object> values, bool failed)
        => AppliedValues[manifest.Id] = new(packageSha256, values, failed);

    internal static PendingState ReadPendingState(ValriLioManifest manifest, string packageSha256)
    {
        var saved = ReadSaved(manifest, out string diagnostic);
        // Without a MarkApplied record, nothing counts as changed, failed or repackaged.
        if (!AppliedValues.TryGetValue(manifest.Id, out var applied)) return new(diagnostic, false, false, []);
        // PackageChanged compares the hashes ignoring case.
        return new(diagnostic, !string.Equals(applied.PackageSha256, packageSha256, StringComparison.OrdinalIgnoreCase), applied.Failed,
            saved.Where(pair => !ValuesEqual(pair.Value, applied.Values.GetValueOrDefault(pair.Key))).Select(pair => pair.Key).ToArray());
    }
}
