using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>manifest.json at the root of a .pmod package.</summary>
public sealed class ValriLioManifest
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("author")] public string Author { get; init; } = "";
    /// <summary>The mod's submission on the mod portal; empty for mods that are not published there.</summary>
    [JsonPropertyName("postId")] public string PostId { get; init; } = "";
    [JsonPropertyName("runtimeApi")] public int RuntimeApi { get; init; } = ValriLioRuntimeApi.CurrentVersion;
    /// <summary>Public type in Runtime/ModAssembly.dll whose static Initialize(ValriLioRuntimeContext) starts the mod.</summary>
    [JsonPropertyName("entry")] public string Entry { get; init; } = "";
    [JsonPropertyName("dependencies")] public List<ValriLioDependency> Dependencies { get; init; } = [];
    [JsonPropertyName("settings")] public List<ValriLioSettingDefinition> Settings { get; init; } = [];
    [JsonPropertyName("loading")] public ValriLioLoadingPresentation? Loading { get; init; }

    public static bool IsValidPostId(string? postId) => postId is not null && Regex.IsMatch(postId, "^[A-Za-z0-9_-]{1,64}$");
}
