/*
 * Wires the start screen's buttons to scene changes and the mod management dialog, and mounts the
 * mod presentation layer while the menu is in the tree. The more-modes panel's open state lives in
 * Global, so it survives leaving and returning to the menu.
 */
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The start screen: the levels, and under its more-modes part the zen garden, the sandbox and
/// the mods.
/// </summary>
public partial class MainMenu : Control
{
    public override void _Ready()
    {
        var moreModes = GetNode<Control>("%MoreModes");
        // Restores the panel as it was last left.
        moreModes.Visible = Global.Instance.mainMenuShowMoreModes;
        GetNode<BaseButton>("%LevelButton").Pressed += () =>
        {
            Global.Instance.currentLevelChoose = "Adventure";
            SceneManager.Instance.ChangeScene("LevelChoose", true);
        };
        // One chained assignment flips the panel and stores the new state in Global, so the two
        // cannot drift apart.
        GetNode<BaseButton>("%MoreModesButton").Pressed += () =>
            moreModes.Visible = Global.Instance.mainMenuShowMoreModes = !moreModes.Visible;
        GetNode<BaseButton>("%ZenGardenButton").Pressed += () => SceneManager.Instance.ChangeScene("ZenGarden", true);
        GetNode<BaseButton>("%SandboxButton").Pressed += () => SceneManager.Instance.ChangeScene("Sandbox", true);
        GetNode<BaseButton>("%ModButton").Pressed += () => DialogManager.Instance.DialogCreate("DialogModManagement");
        ValriLioPresentation.Mount(this, ValriLioPresentationPoints.MainMenu, "main-menu");
        ValriLioRuntimeSession.MountUi(this);
    }

    /// <summary>
    /// Undoes the Mount from _Ready.
    /// </summary>
    public override void _ExitTree() => ValriLioPresentation.Unmount(this);
}
