using Godot;

/// <summary>
/// Gives a character a MagnetComponent: its reach in cells, how long a piece breaks down, the
/// rest after it and the clip shown while holding it.
/// </summary>
[GlobalClass, Tool]
public partial class MagnetComponentDefinition : CharacterComponentDefinition
{
    [Export] public float radius = 2;
    [Export] public double breakDownTime = 15;
    [Export] public double restTime = 0;
    [Export] public string pullClip = "Attack";

    public override CharacterComponentRuntime CreateRuntime() => new MagnetComponent();
}
