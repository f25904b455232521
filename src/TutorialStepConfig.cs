using Godot;

/// <summary>
/// One step of a tutorial: its condition and the data the condition's Init takes.
/// </summary>
[GlobalClass]
public partial class TutorialStepConfig : Resource
{
    [Export] public TutorialConditionConfig condition;
    [Export] public Godot.Collections.Dictionary data = new();
}
