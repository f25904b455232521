/// <summary>
/// Finds what its character attacks in front of it and deals the attack. The definition and the gameplay come with the characters that use it.
/// </summary>
public class AttackComponent : CharacterComponentRuntime
{
}
