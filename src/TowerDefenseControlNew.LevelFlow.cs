using DALVEVAN.ModEditor.ModSystem;
using Godot;

// Pausing the battle: the Pause action and a loss pause the tree and open the restart dialog.
public partial class TowerDefenseControlNew
{
    public override void _UnhandledInput(InputEvent @event)
    {
        // The sandbox pauses through its own controls.
        if (!@event.IsActionPressed("Pause") || GetTree().Paused || process is TowerDefenseBattleProcessSandbox) return;
        GetViewport().SetInputAsHandled();
        OpenRestartDialog();
    }

    /// <summary>
    /// Pauses the battle and opens the restart dialog.
    /// </summary>
    public void OpenRestartDialog()
    {
        SetPause(true);
        DialogManager.Instance.DialogCreate("DialogBoxReStart");
    }

    /// <summary>
    /// Pauses or resumes the battle's tree and tells the mods.
    /// </summary>
    public void SetPause(bool paused)
    {
        GetTree().Paused = paused;
        ValriLioExtensions.Notify(ValriLioLifecyclePoints.SimulationPause, new(paused, "simulation"));
    }
}
