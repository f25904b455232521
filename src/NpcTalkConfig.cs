using Godot;

/// <summary>
/// A dialogue of an NPC, looked up by name in ResourceManager.TALKS; the dialog scene reads it.
/// </summary>
[GlobalClass]
public partial class NpcTalkConfig : Resource
{
}
