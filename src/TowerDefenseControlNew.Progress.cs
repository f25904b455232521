using Godot;

// Saving a battle left unfinished, and restoring it when its level is entered again.
public partial class TowerDefenseControlNew
{
    // The saved progress this battle starts from; null for a fresh start.
    private TowerDefenseLevelSaveConfigCSharp _progress;

    private bool IsRestoring => _progress != null;

    /// <summary>
    /// Reads the level's saved progress; multiplayer battles neither keep nor restore one.
    /// </summary>
    private void FindProgress(string levelName)
    {
        if (Global.IsMultiplayerMode || string.IsNullOrEmpty(levelName)) return;
        var saved = GameSaveManager.Instance.GetLevelProgress(levelName, ModLevelIdentity);
        if (saved != null) _progress = new TowerDefenseLevelSaveConfigCSharp { data = saved };
    }

    /// <summary>
    /// Writes the progress of a running battle under "LevelProgress"; a finished one (GameOver)
    /// writes nothing.
    /// </summary>
    public void SaveProgress()
    {
        if (!isGameRunning || Global.IsMultiplayerMode || string.IsNullOrEmpty(levelConfig?.name)) return;
        GameSaveManager.Instance.SetLevelProgress(levelConfig.name, ModLevelIdentity, TowerDefenseLevelSaveConfigCSharp.Capture(this).data);
    }

    public override void _Notification(int what)
    {
        // Quitting the game leaves the battle too.
        if (what == NotificationWMCloseRequest) SaveProgress();
    }
}
