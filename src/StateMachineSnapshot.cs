/// <summary>
/// The main state a character was in, as a save or the host sends it.
/// </summary>
public sealed class StateMachineSnapshot
{
    public string StateId = "";
    // The machine's revision when it was taken; a newer one wins.
    public long Revision;
}
