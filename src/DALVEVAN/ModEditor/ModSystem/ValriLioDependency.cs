namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>A mod that must load before this one, in a version range such as "[1.0.0,2.0.0)" or "(1.2.0,)".</summary>
public sealed class ValriLioDependency
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; init; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("version")]
    public string VersionRange { get; init; } = "";
}
