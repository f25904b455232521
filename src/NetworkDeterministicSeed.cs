/// <summary>
/// Random seeds every peer derives alike from shared numbers, so a character's random event
/// (spike angles, pea spreads) comes out the same on the host and the clients.
/// </summary>
public static class NetworkDeterministicSeed
{
    public static ulong ForCharacterEvent(long syncId, long sequence, ulong salt)
        => Mix(Mix(Mix(salt) ^ (ulong)syncId) ^ (ulong)sequence);

    // SplitMix64 finaliser: spreads every input bit over the whole seed.
    private static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
