/// <summary>
/// Aims and fires a cannon character's shot at a chosen cell. The definition and the gameplay come with the characters that use it.
/// </summary>
public class CannonComponent : CharacterComponentRuntime
{
}
