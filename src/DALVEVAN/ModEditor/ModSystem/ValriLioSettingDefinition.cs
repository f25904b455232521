/*
 * Describes one manifest setting as read from JSON: its key, type, labels, default and limits.
 * ValriLioSettingsService uses Type to choose how values are converted and Min and Max to bound
 * numbers. It uses MinSelected and MaxSelected to bound multienum choices, and Options for the
 * allowed enum and multienum values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// One entry of a manifest's "settings": an editable value (bool, int, float, string, enum,
/// multienum, color) or a display item (label, richtext) that only shows Content.
/// </summary>
public sealed class ValriLioSettingDefinition
{
    /// <summary>
    /// One choice of an enum or multienum setting; Value is what gets saved and compared.
    /// </summary>
    public sealed class Option
    {
        [JsonPropertyName("value")] public string Value { get; init; } = "";
        [JsonPropertyName("label")] public string Label { get; init; } = "";
    }

    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("description")] public string Description { get; init; } = "";
    [JsonPropertyName("group")] public string? Group { get; init; }
    [JsonPropertyName("content")] public string Content { get; init; } = "";
    /// <summary>
    /// Kept as raw JSON. TryValue converts it to the setting's type, and a missing or unfit default
    /// falls back to a value chosen by type.
    /// </summary>
    [JsonPropertyName("default")] public JsonElement? Default { get; init; }
    [JsonPropertyName("min")] public double? Min { get; init; }
    [JsonPropertyName("max")] public double? Max { get; init; }
    [JsonPropertyName("step")] public double? Step { get; init; }
    /// <summary>
    /// Bounds on how many options a multienum may hold; an unset maximum means all options.
    /// </summary>
    [JsonPropertyName("minSelected")] public int? MinSelected { get; init; }
    [JsonPropertyName("maxSelected")] public int? MaxSelected { get; init; }
    [JsonPropertyName("options")] public List<Option> Options { get; init; } = [];
    [JsonPropertyName("visibleWhen")] public JsonElement? VisibleWhen { get; init; }
    [JsonPropertyName("enabledWhen")] public JsonElement? EnabledWhen { get; init; }

    /// <summary>
    /// Display items get no default and are skipped when saved values are read.
    /// </summary>
    public bool IsDisplay => Type is "label" or "richtext";
}
