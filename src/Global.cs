using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Game-wide state that outlives scenes: the chosen level, the mode it was entered in, and the
/// editor/multiplayer flags.
/// </summary>
public partial class Global : Node
{
    public static Global Instance { get; private set; }

    public bool isMultiplayerMode;
    public bool isEditor;
    /// <summary>
    /// How the current level was entered, e.g. "Sandbox", "ModLevel", "OnlineLevel".
    /// </summary>
    public string enterLevelMode = "";
    public string currentLevelChoose = "";
    public int currentChapterId = -1;
    public int currentLevelId = -1;
    public bool mainMenuShowMoreModes;

    public static bool IsMultiplayerMode => Instance != null && Instance.isMultiplayerMode;
    public static bool IsEditor => Instance != null && Instance.isEditor;

    /// <summary>
    /// The game speed, shared by every node through the engine's time scale.
    /// </summary>
    public static double TimeScale
    {
        get => Engine.TimeScale;
        set => Engine.TimeScale = value;
    }

    public override void _EnterTree()
    {
        Instance = this;
    }

    // The first autoload: the mods load before any screen, and the update answers arrive on this thread.
    public override void _Ready() => ModLoader.LoadApplied();

    public override void _Process(double delta) => ValriLioUpdateInbox.Shared.Pump();
}
