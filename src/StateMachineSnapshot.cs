/// <summary>
/// The main state a character was in, as a save or the host sends it.
/// </summary>
public sealed class StateMachineSnapshot
{
}
