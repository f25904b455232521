/// <summary>
/// Blows its character up, hurting what is around it. The definition and the gameplay come with the characters that use it.
/// </summary>
public class ExplodeComponent : CharacterComponentRuntime
{
}
