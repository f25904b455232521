using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character a SquashComponent: the reach it jumps at (local to the body), the jump and
/// the events run on what it lands on.
/// </summary>
[GlobalClass, Tool]
public partial class SquashComponentDefinition : CharacterComponentDefinition
{
    [Export] public Rect2 checkArea = new(-120, -80, 240, 80);
    [Export] public double jumpTime = 0.5;
    [Export] public float jumpHeight = 120;
    [Export] public Array<TowerDefenseCharacterEventBase> eventList = new();

    public override CharacterComponentRuntime CreateRuntime() => new SquashComponent();
}
