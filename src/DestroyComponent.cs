/// <summary>
/// Removes its character when its condition is met. The definition and the gameplay come with the characters that use it.
/// </summary>
public class DestroyComponent : CharacterComponentRuntime
{
}
