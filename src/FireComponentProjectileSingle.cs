using Godot;

/// <summary>
/// A fire entry that shoots one projectile kind; FireComponent's check list holds these.
/// The fields come with the characters that use it.
/// </summary>
[GlobalClass]
public partial class FireComponentProjectileSingle : Resource
{
}
