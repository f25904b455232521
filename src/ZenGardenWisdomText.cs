using System;

/// <summary>
/// Translation keys of what the tree of wisdom says: a saying for each height it reaches (up to
/// Sayings), idle babble, and repeats of sayings already heard.
/// </summary>
public static class ZenGardenWisdomText
{
    public const int Sayings = 50;
    private const int IdleLines = 3;

    public static string Growth(int height) => "ZEN_WISDOM_GROWTH_" + Math.Clamp(height, 1, Sayings);

    /// <summary>A taller tree has more idle lines to choose from.</summary>
    public static string Idle(int height) => "ZEN_WISDOM_IDLE_" + (Random.Shared.Next(Math.Clamp(height, 1, IdleLines)) + 1);

    public static string Repeat(int height) => Growth(Random.Shared.Next(1, Math.Clamp(height, 1, Sayings) + 1));
}
