using Godot;

/// <summary>
/// Switches between the game's screens, each at res://Scene/{name}/{name}.tscn.
/// </summary>
public partial class SceneManager : Node
{
    public static SceneManager Instance { get; private set; }

    /// <summary>
    /// The name of the running scene's root node, e.g. "LevelEditorStage".
    /// </summary>
    public static string CurrentScene => Instance?.GetTree()?.CurrentScene?.Name ?? "";

    private const double FadeSeconds = 0.3;
    private ColorRect _fade;

    public override void _EnterTree()
    {
        Instance = this;
        ProcessMode = ProcessModeEnum.Always;
        var layer = new CanvasLayer { Layer = 128 };
        _fade = new ColorRect { Color = Colors.Black, Modulate = Colors.Transparent, MouseFilter = Control.MouseFilterEnum.Ignore };
        _fade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_fade);
        AddChild(layer);
    }

    /// <summary>
    /// Changes to the named scene; with fade the screen goes black first and clears after.
    /// </summary>
    public async void ChangeScene(string name, bool fade = false)
    {
        if (fade) await Fade(1);
        // A battle left for another screen keeps its progress. This is done here, not in the
        // battle's _ExitTree, which runs after its characters have left the battle.
        if (IsInstanceValid(TowerDefenseManager.CurrentControl)) TowerDefenseManager.CurrentControl.SaveProgress();
        var error = GetTree().ChangeSceneToFile($"res://Scene/{name}/{name}.tscn");
        if (error != Error.Ok) GD.PushError($"[Scene] cannot change to {name}: {error}");
        if (fade) await Fade(0);
    }

    /// <summary>
    /// Reloads the running scene; a restart also lifts the pause the restart dialog was shown in.
    /// </summary>
    public void ReloadScene(bool restart = false)
    {
        if (restart) GetTree().Paused = false;
        GetTree().ReloadCurrentScene();
    }

    private async System.Threading.Tasks.Task Fade(float alpha)
    {
        _fade.MouseFilter = alpha > 0 ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
        var tween = CreateTween();
        tween.TweenProperty(_fade, "modulate:a", alpha, FadeSeconds);
        await ToSignal(tween, Tween.SignalName.Finished);
    }
}
