/// <summary>
/// Enums shared beyond the battle.
/// </summary>
public class GeneralEnum
{
    /// <summary>
    /// The world a level belongs to; levels store it as an int, which keys the effect_dirt_name table.
    /// </summary>
    public enum HOMEWORLD
    {
        NOONE,
    }
}
