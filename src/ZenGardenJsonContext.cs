using System.Text.Json.Serialization;

/// <summary>
/// Source-generated JSON for the garden save (the "ZenGarden" user value).
/// </summary>
[JsonSerializable(typeof(ZenGardenState))]
internal partial class ZenGardenJsonContext : JsonSerializerContext
{
}
