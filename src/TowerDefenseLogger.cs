using Godot;

/// <summary>
/// Battle debug output tagged with a category and the mod it concerns.
/// </summary>
public static class TowerDefenseLogger
{
    public static void Info(TowerDefenseLogCategory category, string modId, string message)
    {
        GD.Print(string.IsNullOrEmpty(modId) ? $"[{category}] {message}" : $"[{category}][{modId}] {message}");
    }
}
