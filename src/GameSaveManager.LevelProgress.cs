using DALVEVAN.ModEditor.ModSystem;
using Godot;

// The "LevelProgress" section: one battle in progress per level.
public partial class GameSaveManager
{
    /// <summary>
    /// A built-in level is kept under its name; a mod level under its identity, apart from others.
    /// </summary>
    internal static string LevelProgressKey(string levelName, ValriLioLevelIdentity modLevel) =>
        modLevel == null ? levelName : $"{modLevel.OwnerModId}/{modLevel.CatalogKey}/{modLevel.LevelSaveKey}";

    /// <summary>
    /// The saved progress of a level, or null when it has none.
    /// </summary>
    public Godot.Collections.Dictionary GetLevelProgress(string levelName, ValriLioLevelIdentity modLevel)
    {
        // Kept in Godot's typed JSON form, so vectors and integers read back as they were written.
        return Section("LevelProgress").TryGetValue(LevelProgressKey(levelName, modLevel), out var saved)
            ? Json.ToNative(saved).AsGodotDictionary()
            : null;
    }

    public void SetLevelProgress(string levelName, ValriLioLevelIdentity modLevel, Godot.Collections.Dictionary progress)
    {
        Section("LevelProgress")[LevelProgressKey(levelName, modLevel)] = Json.FromNative(progress);
        Save();
    }
}
