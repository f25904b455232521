/*
 * Fires a fountain burst a set number of times, each shot spawning the graphic and applying
 * effects through TowerDefensePlantPeaCola's static helpers. The first shot fires in _Ready, so
 * the public fields must be set before the node enters the tree, and later shots follow every
 * interval seconds.
 */
using Godot;

[ScriptPath("res://Resource/TowerDefense/Character/Effect/TowerDefensePeaColaFountainBurst.cs")]
public partial class TowerDefensePeaColaFountainBurst : Node
{
    public PackedScene fountainScene;
    public Vector2 sourcePosition;
    public Vector2 effectPosition;
    public Vector2I gridPosition;
    public TowerDefenseEnum.CHARACTER_CAMP sourceCamp;
    public TowerDefenseCharacterBuffConfig haste;
    public int direction = 1;
    /// <summary>
    /// Shots left: with 3 and the default interval, shots fire at about 0, 0.35 and 0.70 seconds of
    /// running time, then the node frees itself.
    /// </summary>
    public int remaining;
    public double interval = 0.35;
    private double _timer;

    public override void _Ready()
    {
        FireOnce();
        _timer = interval;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (remaining <= 0)
        {
            QueueFree();
            return;
        }

        var control = TowerDefenseManager.Instance?.currentControl;
        // The countdown pauses while the game is stopped, but keeps running when no manager or
        // control exists.
        if (control != null && !control.isGameRunning)
            return;

        _timer -= delta;
        if (_timer > 0)
            return;

        _timer = interval;
        FireOnce();
    }

    private void FireOnce()
    {
        if (remaining <= 0)
            return;

        remaining--;
        TowerDefensePlantPeaCola.SpawnFountainGraphic(fountainScene, effectPosition, direction);
        TowerDefensePlantPeaCola.ApplyFountainEffects(sourcePosition, gridPosition, direction, sourceCamp, haste);
    }
}
