using System;
using Godot;

/// <summary>
/// A battle being restored from a save; its report warns of what could not be restored.
/// </summary>
public sealed class TowerDefenseLevelSaveConfigCSharp
{
    public sealed class Report
    {
        public void Record(string category, string message, int count)
        {
            GD.PushWarning($"[Restore] {category}: {message} ({count})");
        }

        /// <summary>
        /// Runs one restore step; a failure is recorded and the restore goes on.
        /// </summary>
        public void Try(string category, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Record(category, exception.Message, 1);
            }
        }
    }

    public readonly Report RestoreReport = new();
}
