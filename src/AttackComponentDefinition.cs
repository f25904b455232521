using Godot;
using Godot.Collections;

/// <summary>
/// Gives a character an AttackComponent: its check areas (local to the body), its interval and
/// the events AttackEventExecute runs on each target.
/// </summary>
[GlobalClass, Tool]
public partial class AttackComponentDefinition : CharacterComponentDefinition
{
    [Export] public Array<Rect2> checkAreas = new();
    [Export] public double attackInterval = 1.0;
    // Only targets on the character's own row.
    [Export] public bool checkLine = true;
    [Export] public Array<TowerDefenseCharacterEventBase> eventList = new();
    // A SelfAttack buff can turn this attack on its own character; contactAttack hits by touch.
    [Export] public bool selfAttack = true;
    [Export] public bool contactAttack;

    public override CharacterComponentRuntime CreateRuntime() => new AttackComponent();
}
