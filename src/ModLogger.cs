using DALVEVAN.ModEditor.ModSystem;

namespace Logger;

public static class ModLogger
{
    /// <summary>
    /// The mod whose level is running, or "" for the game's own levels.
    /// </summary>
    public static string ModId() => ValriLioLevelSession.Current?.OwnerModId ?? "";
}
