using Godot;

/// <summary>
/// Gives a character a DancingComponent: the dancers' packet, how long they take to rise and the
/// sprite part shown once they are summoned.
/// </summary>
[GlobalClass, Tool]
public partial class DancingComponentDefinition : CharacterComponentDefinition
{
    [Export] public string dancerPacketName = "";
    [Export] public double riseDuration = 1.0;
    [Export] public string summonFliter = "";

    public override CharacterComponentRuntime CreateRuntime() => new DancingComponent();
}
