/// <summary>
/// Summons and leads backup dancers around its character. The definition and the gameplay come with the characters that use it.
/// </summary>
public class DancingComponent : CharacterComponentRuntime
{
}
