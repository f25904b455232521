using Godot;

/// <summary>
/// A tutorial, looked up by name in ResourceManager.TUTORIALS; the tutorial scene reads it.
/// </summary>
[GlobalClass]
public partial class TutorialConfig : Resource
{
}
