/*
 * Holds the startup and transition scene strings, serialized under the JSON names "startupScene"
 * and "transitionScene", both defaulting to empty.
 */
using System.Text.Json.Serialization;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed class ValriLioLoadingPresentation
{
    /// <summary>
    /// Returns a new instance with both values copied, so setting a property on the copy leaves the
    /// original unchanged.
    /// </summary>
    internal ValriLioLoadingPresentation Clone() => new()
    {
        StartupScene = StartupScene,
        TransitionScene = TransitionScene
    };

    /// <summary>Startup scene.</summary>
    [JsonPropertyName("startupScene")]
    public string StartupScene { get; set; } = string.Empty;

    /// <summary>Transition scene.</summary>
    [JsonPropertyName("transitionScene")]
    public string TransitionScene { get; set; } = string.Empty;
}
