/*
 * Sets up one ZLogger factory at Information level whose processor hands each entry to Godot's
 * output, picking PushError, PushWarning or Print by severity.
 */
using System.Threading.Tasks;
using Godot;
using Microsoft.Extensions.Logging;
using ZLogger;

/// <summary>
/// The game's ZLogger factory; entries go to Godot's output so they show in the editor and log file.
/// </summary>
public static class Log
{
    private static readonly ILoggerFactory Factory = LoggerFactory.Create(builder =>
        builder.SetMinimumLevel(LogLevel.Information).AddZLoggerLogProcessor(new GodotLogProcessor()));

    public static ILogger<T> CreateLogger<T>() => Factory.CreateLogger<T>();

    private sealed class GodotLogProcessor : IAsyncLogProcessor
    {
        public void Post(IZLoggerEntry log)
        {
            try
            {
                string text = $"[{log.LogInfo.Category}] {log}";
                switch (log.LogInfo.LogLevel)
                {
                    case LogLevel.Error or LogLevel.Critical: GD.PushError(text); break;
                    case LogLevel.Warning: GD.PushWarning(text); break;
                    default: GD.Print(text); break;
                }
            }
            finally
            {
                // Returned in finally so the entry goes back to ZLogger even when formatting or
                // printing throws.
                log.Return();
            }
        }

        /// <summary>
        /// Nothing to release, since Post writes each entry at once.
        /// </summary>
        public ValueTask DisposeAsync() => default;
    }
}
