/// <summary>
/// Member names double as AudioManager's folder names and player-node prefixes.
/// </summary>
public class AudioManagerEnum
{
    public enum TYPE
    {
        SFX,
        MUSIC,
    }
}
