using Godot;

/// <summary>
/// A tutorial, looked up by name in ResourceManager.TUTORIALS; a level's Tutorial feature runs it.
/// </summary>
[GlobalClass]
public partial class TutorialConfig : Resource
{
    /// <summary>Passed in order: each waits for its condition.</summary>
    [Export] public Godot.Collections.Array<TutorialStepConfig> steps = new();
}
