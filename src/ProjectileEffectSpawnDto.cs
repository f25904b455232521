/// <summary>
/// A seeded effect the host replays on the clients, e.g. a map's wind wave.
/// </summary>
public sealed class ProjectileEffectSpawnDto
{
    public string effect_id = "";
    public ulong random_seed;
    /// <summary>
    /// The camp the effect belongs to; -1 for none.
    /// </summary>
    public int camp = -1;
}
