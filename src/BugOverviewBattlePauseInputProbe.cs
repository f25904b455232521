/*
 * Counts each press of the Pause action that reaches this node's input handling.
 */
using Godot;

public partial class BugOverviewBattlePauseInputProbe : Node
{
    public int PausePressCount { get; private set; }

    public override void _Input(InputEvent inputEvent)
    {
        if (inputEvent.IsActionPressed("Pause"))
            PausePressCount++;
    }
}
