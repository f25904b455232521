using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character an ExplodeComponent: when it blows up by itself (explodeTime, -1 never),
/// the blast's half-extent in cells, its events, effects, sound and crater.
/// </summary>
[GlobalClass, Tool]
public partial class ExplodeComponentDefinition : CharacterComponentDefinition
{
    [Export] public double explodeTime = -1;
    [Export] public Vector2 explodeRange = new(1.5f, 1.5f);
    [Export] public bool rowOnly;
    [Export] public Array<TowerDefenseCharacterEventBase> explodeEvent = new();
    [Export] public PackedScene explodeEffect;
    [Export] public PackedScene particlesEffect;
    [Export] public string explodeAudio = "";
    [Export] public bool checkIZM = true;
    [Export] public bool craterCreateUse;
    [Export] public string craterName = "CraterDayGround";

    public override CharacterComponentRuntime CreateRuntime() => new ExplodeComponent();
}
