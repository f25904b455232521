using Godot;

/// <summary>Gives a bowled plant a BowlingComponent that strikes what it rolls into.</summary>
[GlobalClass, Tool]
public partial class BowlingComponentDefinition : CharacterComponentDefinition
{
    public override CharacterComponentRuntime CreateRuntime() => new BowlingComponent();
}
