/// <summary>
/// Produces sun or coins from its character at intervals. The definition and the gameplay come with the characters that use it.
/// </summary>
public class ProduceComponent : CharacterComponentRuntime
{
}
