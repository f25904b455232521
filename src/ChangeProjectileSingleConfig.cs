using Godot;

/// <summary>
/// One change behaviour in ChangeProjectileConfig.changeList; the kinds of change derive from it.
/// </summary>
[GlobalClass]
public partial class ChangeProjectileSingleConfig : Resource
{
}
