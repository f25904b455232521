/// <summary>
/// Fires its character's projectiles at targets in range. The definition and the gameplay come with the characters that use it.
/// </summary>
public class FireComponent : CharacterComponentRuntime
{
}
