/// <summary>
/// Named timers of its character that report when they run out. The definition and the gameplay come with the characters that use it.
/// </summary>
public class CharacterTimerComponent : CharacterComponentRuntime
{
}
