using DALVEVAN.ModEditor.ModSystem;
using Godot;

// Pausing the battle: the Pause action pauses the tree and opens the restart dialog.
public partial class TowerDefenseControlNew
{
    public override void _UnhandledInput(InputEvent @event)
    {
        // The sandbox pauses through its own controls.
        if (!@event.IsActionPressed("Pause") || GetTree().Paused || process is TowerDefenseBattleProcessSandbox) return;
        GetViewport().SetInputAsHandled();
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
