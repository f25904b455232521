using System;
using System.Reflection;
using Xunit;

// Pure rules of the level events: a packet-create event's card lifetime. Only static C# is
// reached; no GodotObject is made.
public class BattleLevelTests
{
    private static double NormalizeAliveTime(double value) =>
        (double)typeof(TowerDefensePacketCreateEventData)
            .GetMethod("NormalizeAliveTime", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [value])!;

    [Theory]
    [InlineData(15.0, 15.0)]
    [InlineData(0.1, 0.1)]
    [InlineData(2.5, 2.5)]
    [InlineData(0.05, 0.1)]
    [InlineData(0.0, 0.1)]
    [InlineData(-3.0, 0.1)]
    public void PacketCreateAliveTimeIsRaisedToATenthOfASecond(double value, double expected)
    {
        Assert.Equal(expected, NormalizeAliveTime(value));
    }

    [Theory]
    [InlineData(double.NaN)]
    [InlineData(double.PositiveInfinity)]
    [InlineData(double.NegativeInfinity)]
    public void PacketCreateAliveTimeFallsBackToFifteenSecondsWhenNotFinite(double value)
    {
        Assert.Equal(15.0, NormalizeAliveTime(value));
    }
}
