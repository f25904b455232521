/*
 * Validates, evaluates and describes JSON visibility and enablement conditions for game settings,
 * and holds an editable draft of those settings. A condition is either one comparison object with
 * exactly the keys key, op and value, or an object whose single all or any property lists such
 * comparisons; nesting is not accepted. The draft keeps the raw input, the last valid value, the
 * saved snapshot and the defaults per key. It evaluates conditions against the last valid values,
 * so a half-typed entry never changes which items are visible or enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>保存后的结果提示。</summary>
public sealed record ValriLioSettingsSaveResult(string Message, bool RestartRequired);

internal static class ValriLioSettingsConditions
{
    /// <summary>
    /// A null condition means no restriction and is valid. An all or any wrapper must hold a
    /// non-empty array, and every element must itself be a plain comparison.
    /// </summary>
    internal static bool Validate(JsonElement? condition, IReadOnlyDictionary<string, ValriLioSettingDefinition> definitions)
    {
        if (condition == null) return true;
        var node = condition.Value;
        if (node.ValueKind != JsonValueKind.Object) return false;
        var properties = node.EnumerateObject().ToArray();
        if (properties.Length == 1 && properties[0].Name is "all" or "any")
            return properties[0].Value.ValueKind == JsonValueKind.Array && properties[0].Value.GetArrayLength() > 0 &&
                properties[0].Value.EnumerateArray().All(child => ValidateComparison(child, definitions));
        return ValidateComparison(node, definitions);
    }

    private static bool ValidateComparison(JsonElement node, IReadOnlyDictionary<string, ValriLioSettingDefinition> definitions)
    {
        // The property names are sorted ordinally and compared with the already sorted key, op,
        // value, so extra, missing or duplicate properties are rejected. The key must name a known
        // definition.
        if (node.ValueKind != JsonValueKind.Object || !node.EnumerateObject().Select(property => property.Name).OrderBy(name => name, StringComparer.Ordinal)
            .SequenceEqual(new[] { "key", "op", "value" }, StringComparer.Ordinal) ||
            node.GetProperty("key").ValueKind != JsonValueKind.String || node.GetProperty("op").ValueKind != JsonValueKind.String ||
            !definitions.TryGetValue(node.GetProperty("key").GetString()!, out var item)) return false;
        string operation = node.GetProperty("op").GetString()!;
        var operand = node.GetProperty("value");
        // For eq and neq, the operand must convert to a legal value of the referenced setting.
        // contains is allowed only on multienum settings, and only with a string that equals one
        // of its option values. Any other op fails.
        return operation is "eq" or "neq" ? ValriLioSettingsService.TryValue(item, operand, out _) :
            operation == "contains" && item.Type == "multienum" && operand.ValueKind == JsonValueKind.String &&
            item.Options.Any(option => option.Value == operand.GetString());
    }

    /// <summary>
    /// Assumes the shape already passed Validate. all is checked before any. Because Validate
    /// rejects empty arrays, the empty-array result of All or Any is never relied on.
    /// </summary>
    internal static bool Evaluate(JsonElement? condition,
        IReadOnlyDictionary<string, ValriLioSettingDefinition> definitions,
        IReadOnlyDictionary<string, object> values)
    {
        if (condition == null) return true;
        var node = condition.Value;
        if (node.TryGetProperty("all", out var all))
            return all.EnumerateArray().All(child => Compare(child, definitions, values));
        if (node.TryGetProperty("any", out var any))
            return any.EnumerateArray().Any(child => Compare(child, definitions, values));
        return Compare(node, definitions, values);
    }

    private static bool Compare(JsonElement node,
        IReadOnlyDictionary<string, ValriLioSettingDefinition> definitions,
        IReadOnlyDictionary<string, object> values)
    {
        string key = node.GetProperty("key").GetString()!;
        string operation = node.GetProperty("op").GetString()!;
        var operand = node.GetProperty("value");
        if (operation == "contains")
            return ((IReadOnlyList<string>)values[key]).Contains(operand.GetString()!, StringComparer.Ordinal);
        // The operand is normalised through the same conversion as user input, so it compares in
        // the same form as the stored value. The bool result is ignored because Validate already
        // proved the conversion succeeds.
        ValriLioSettingsService.TryValue(definitions[key], operand, out var expected);
        bool equals = ValriLioSettingsService.ValuesEqual(values[key], expected);
        return operation == "eq" ? equals : !equals;
    }

    /// <summary>
    /// Returns the setting keys a condition reads, one per comparison, in order. Duplicates are
    /// kept.
    /// </summary>
    internal static IEnumerable<string> Dependencies(JsonElement? condition)
    {
        if (condition == null) return Array.Empty<string>();
        var node = condition.Value;
        if (node.TryGetProperty("all", out var all))
            return all.EnumerateArray().Select(child => child.GetProperty("key").GetString()!);
        if (node.TryGetProperty("any", out var any))
            return any.EnumerateArray().Select(child => child.GetProperty("key").GetString()!);
        return new[] { node.GetProperty("key").GetString()! };
    }

    /// <summary>
    /// Produces a Chinese sentence. Wrapped comparisons are joined with a full-width semicolon
    /// after an all or any prefix, for example “A”为 开启；“B”不为 x.
    /// </summary>
    internal static string Describe(JsonElement? condition, IReadOnlyDictionary<string, ValriLioSettingDefinition> definitions)
    {
        if (condition == null) return "";
        var node = condition.Value;
        if (node.TryGetProperty("all", out var all))
            return "全部满足：" + string.Join("；", all.EnumerateArray().Select(child => Describe(child, definitions)));
        if (node.TryGetProperty("any", out var any))
            return "任一满足：" + string.Join("；", any.EnumerateArray().Select(child => Describe(child, definitions)));
        var item = definitions[node.GetProperty("key").GetString()!];
        string operation = node.GetProperty("op").GetString()!;
        string expected;
        if (operation == "contains")
            expected = ValriLioSettingsDraft.OptionLabel(item, node.GetProperty("value").GetString()!);
        else
        {
            ValriLioSettingsService.TryValue(item, node.GetProperty("value"), out var value);
            expected = ValriLioSettingsDraft.FormatValue(item, value);
        }
        return $"“{ValriLioSettingsDraft.DisplayName(item)}”{(operation == "contains" ? "包含" : operation == "neq" ? "不为" : "为")} {expected}";
    }
}

/// <summary>游戏设置的当前编辑快照。</summary>
internal sealed class ValriLioSettingsDraft
{
    /// <summary>
    /// Keyed by setting key with ordinal comparison. It includes display-only items, which have no
    /// entry in the value maps.
    /// </summary>
    internal readonly Dictionary<string, ValriLioSettingDefinition> Definitions;
    /// <summary>
    /// _values holds what the user last entered, even when invalid. _valid holds the last accepted
    /// value per key. _initial is the saved snapshot used for change detection, and _defaults comes
    /// from the editor.
    /// </summary>
    private readonly Dictionary<string, object> _values, _valid, _initial, _defaults;
    private readonly Dictionary<string, string> _displayText, _errors = new(StringComparer.Ordinal);
    internal IReadOnlyDictionary<string, object> Values => _values;
    internal IReadOnlyDictionary<string, string> Errors => _errors;
    internal int ChangedCount => Definitions.Keys.Count(IsChanged);
    internal bool HasChanges => ChangedCount > 0;
    internal bool NeedsRepair { get; }
    internal bool HasEditableItems => _values.Count > 0;
    internal bool CanSave => HasEditableItems && (HasChanges || NeedsRepair);
    internal ValriLioSettingsDraft(ValriLioSettingsEditor editor)
    {
        Definitions = editor.Definitions.ToDictionary(item => item.Key, StringComparer.Ordinal);
        _values = new(editor.SavedValues, StringComparer.Ordinal);
        _valid = new(_values, StringComparer.Ordinal);
        _initial = _values.ToDictionary(pair => pair.Key, pair => Own(pair.Value), StringComparer.Ordinal);
        _defaults = editor.GetDefaults();
        // Plain search text for display items; rich text is parsed so markup does not match
        // queries.
        _displayText = Definitions.Values.Where(item => item.IsDisplay)
            .ToDictionary(item => item.Key, item => item.Type == "richtext" ? ValriLioSettingsText.Parse(item.Content).PlainText : item.Content, StringComparer.Ordinal);
        // A non-blank diagnostic from the editor marks the stored file as needing a rewrite.
        // CanSave then allows saving even without edits.
        NeedsRepair = !string.IsNullOrWhiteSpace(editor.Diagnostic);
    }
    internal void Set(string key, object? value)
    {
        var item = Definitions[key];
        if (item.IsDisplay) throw new ArgumentException($"展示项 '{key}' 不可编辑。");
        // The raw input is stored first so a rejected value still shows what was typed. On success
        // it is replaced by the normalised value.
        _values[key] = Own(value);
        if (ValriLioSettingsService.TryValue(item, value, out var valid))
        {
            _valid[key] = valid;
            _values[key] = valid;
            _errors.Remove(key);
        }
        else _errors[key] = item.Type == "color" ? "请输入 #RRGGBB 或 #RRGGBBAA。" :
            item.Type == "multienum" ? $"请选择 {item.MinSelected ?? 0} 至 {item.MaxSelected ?? item.Options.Count} 项。" :
            item.Type is "int" or "float" ? NumericError(item, value) : "输入值不符合类型或范围。";
    }

    /// <summary>
    /// String collections are copied into a read-only array, so later changes to the caller's list
    /// cannot alter stored values.
    /// </summary>
    private static object? Own(object? value) => value is IReadOnlyCollection<string> values ? Array.AsReadOnly(values.ToArray()) : value;

    /// <summary>
    /// An entry with a pending error always counts as changed, whatever its raw value.
    /// </summary>
    internal bool IsChanged(string key) => !Definitions[key].IsDisplay && (_errors.ContainsKey(key) || !ValriLioSettingsService.ValuesEqual(_values[key], _initial[key]));
    /// <summary>
    /// Display items count as default. Any entry with an error never does.
    /// </summary>
    internal bool IsDefault(string key) => Definitions[key].IsDisplay || !_errors.ContainsKey(key) && ValriLioSettingsService.ValuesEqual(_values[key], _defaults[key]);
    /// <summary>
    /// Goes through Set, so the default is validated and normalised like user input.
    /// </summary>
    internal object? Reset(string key) { Set(key, _defaults[key]); return _values[key]; }
    internal string DefaultText(string key) => FormatValue(Definitions[key], _defaults[key]);
    internal string EnabledHint(string key) => ValriLioSettingsConditions.Describe(Definitions[key].EnabledWhen, Definitions);
    /// <summary>
    /// Lists only the conditions that currently fail. Returns an empty string when the item is both
    /// visible and enabled.
    /// </summary>
    internal string ConditionHint(string key) => string.Join("；", new[]
    {
        Visible(key) ? "" : "显示条件：" + ValriLioSettingsConditions.Describe(Definitions[key].VisibleWhen, Definitions),
        Enabled(key) ? "" : "启用条件：" + EnabledHint(key),
    }.Where(text => text.Length > 0));
    internal static string DisplayName(ValriLioSettingDefinition item) => string.IsNullOrWhiteSpace(item.Label) ? item.Key : item.Label;
    internal static string OptionLabel(ValriLioSettingDefinition item, string value) => item.Options.Find(option => option.Value == value) is { } option && !string.IsNullOrWhiteSpace(option.Label) ? option.Label : value;
    /// <summary>
    /// Case order matters: an enum string is shown as its option label, while other strings appear
    /// as-is. Colors include alpha in lowercase hex, and doubles use round-trip formatting in the
    /// current culture.
    /// </summary>
    internal static string FormatValue(ValriLioSettingDefinition item, object? value) => value switch
    {
        bool boolean => boolean ? "开启" : "关闭",
        Godot.Color color => "#" + color.ToHtml(true).ToLowerInvariant(),
        IReadOnlyList<string> values => values.Count == 0 ? "未选择" : string.Join("、", values.Select(option => OptionLabel(item, option))),
        string text when item.Type == "enum" => OptionLabel(item, text),
        string text => text.Length == 0 ? "空文本" : text,
        double number => number.ToString("R", System.Globalization.CultureInfo.CurrentCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture) ?? ""
    };
    internal static string NumericHint(ValriLioSettingDefinition item)
    {
        string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);
        string range = item.Min != null && item.Max != null ? Number(item.Min.Value) + "～" + Number(item.Max.Value) :
            item.Min != null ? "不小于 " + Number(item.Min.Value) :
            item.Max != null ? "不大于 " + Number(item.Max.Value) : "无声明范围限制";
        // For example, an int with Min 0, Max 10 and no Step yields 整数：0～10 · 步长 1. Without a
        // Step, float items show 0.01.
        return $"{(item.Type == "int" ? "整数" : "数值")}：{range} · 步长 {Number(item.Step ?? (item.Type == "int" ? 1 : .01))}";
    }
    /// <summary>
    /// Only called after conversion failed. It tries to name the specific cause, and falls back to
    /// the declared range.
    /// </summary>
    private static string NumericError(ValriLioSettingDefinition item, object? value)
    {
        if (!double.TryParse(Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double number) || !double.IsFinite(number))
            return item.Type == "int" ? "请输入有效整数。" : "请输入有限数值。";
        // For example, 2.5 entered for an int setting stops here.
        if (item.Type == "int" && Math.Truncate(number) != number) return "请输入整数，不能含小数。";
        if (item.Type == "int" && (number < int.MinValue || number > int.MaxValue)) return $"整数必须在 {int.MinValue}～{int.MaxValue} 之间。";
        return "超出允许范围。" + NumericHint(item);
    }
    /// <summary>
    /// Evaluated against _valid, so Compare never sees an invalid raw value such as a non-list for
    /// multienum.
    /// </summary>
    internal bool Visible(string key) => ValriLioSettingsConditions.Evaluate(Definitions[key].VisibleWhen, Definitions, _valid);
    internal bool Enabled(string key) => ValriLioSettingsConditions.Evaluate(Definitions[key].EnabledWhen, Definitions, _valid);
    /// <summary>
    /// Hidden items are never counted, even if they match the query.
    /// </summary>
    internal int MatchCount(string query, string? group, bool changedOnly) =>
        Definitions.Keys.Count(key => Visible(key) && Matches(key, query, group, changedOnly));
    internal bool Matches(string key, string query, string? group, bool changedOnly = false)
    {
        var item = Definitions[key];
        if (changedOnly && !IsChanged(key)) return false;
        // A null group on the item is treated as an empty string, so it matches only the filter
        // "".
        if (group != null && (item.Group ?? "") != group) return false;
        var haystack = string.Join(" ", new[] { item.Key, item.Label, item.Description, item.Group, _displayText.GetValueOrDefault(key, "") }
            .Concat(item.Options.SelectMany(option => new[] { option.Value, option.Label })));
        // The query is split on whitespace. Every term must occur case-insensitively somewhere in
        // the key, label, description, group, display text or option values and labels. An empty
        // or null query matches everything.
        return (query ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .All(term => haystack.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}
