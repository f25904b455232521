/// <summary>
/// Pulls metal armour off nearby characters. The definition and the gameplay come with the characters that use it.
/// </summary>
public class MagnetComponent : CharacterComponentRuntime
{
}
