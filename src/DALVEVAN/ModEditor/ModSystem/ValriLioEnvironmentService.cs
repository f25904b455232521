using System.Collections.Generic;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>Reasons why the running mod environment no longer matches a clean start and needs a restart.</summary>
public static class ValriLioEnvironmentService
{
    private static readonly HashSet<string> Reasons = new(System.StringComparer.Ordinal);

    public static bool RestartRequired => Reasons.Count > 0;

    public static void Invalidate(string reason) => Reasons.Add(reason);
}
