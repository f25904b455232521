/*
 * Checks SandboxScenario and SandboxPlacement as plain data. It covers a JSON round trip through
 * ToJson and TryRead, and rejection of malformed or rule-breaking JSON, where each failure returns
 * false with a null scenario and non-empty error text. It also covers one rule per field on
 * placements, layout-wide rules including a 500-placement cap, and deep copies. The two helpers
 * build every fixture, so a change to their defaults moves every test.
 */
using System.Collections.Generic;
using Xunit;

// The sandbox layout (SandboxScenario, SandboxPlacement) as pure data. Layouts here allow stacking or
// hold one character at most: the stacking check reads packet configs from the running game.
public class SandboxTests
{
    /// <summary>
    /// Only Packet is set, so every other field keeps its default, and PlacementRules shows those
    /// defaults pass Validate(null).
    /// </summary>
    private static SandboxPlacement Placement(string packet = "PeaShooter") => new() { Packet = packet };

    /// <summary>
    /// AllowStacking is true so duplicate default placements on the same cell pass; the params
    /// array is copied into a new list.
    /// </summary>
    private static SandboxScenario Scenario(params SandboxPlacement[] characters) =>
        new() { AllowStacking = true, Characters = new List<SandboxPlacement>(characters) };

    [Fact]
    public void JsonRoundTripKeepsEveryValue()
    {
        // The first placement moves every field off its default, so the round trip cannot pass by
        // defaults alone.
        var scenario = Scenario(
            new SandboxPlacement { Packet = "Cabbagepult", Column = 3, Row = 5, Team = 1, Facing = -1, HealthScale = 2.5, ActionSpeed = 0.5, AutoAttack = false, OffsetX = -12.5f },
            Placement("Zombie"));
        scenario.Map = "Roof";

        Assert.True(SandboxScenario.TryRead(scenario.ToJson(), out var read, out var error), error);
        Assert.Null(error);
        Assert.Equal("Roof", read.Map);
        Assert.True(read.AllowStacking);
        Assert.Equal(2, read.Characters.Count);
        var first = read.Characters[0];
        Assert.Equal(("Cabbagepult", 3, 5, 1, -1), (first.Packet, first.Column, first.Row, first.Team, first.Facing));
        Assert.Equal((2.5, 0.5, false, -12.5f), (first.HealthScale, first.ActionSpeed, first.AutoAttack, first.OffsetX));
        // Comparing the whole serialized text catches any field the per-field asserts above leave
        // out.
        Assert.Equal(scenario.ToJson(), read.ToJson());
    }

    /// <summary>
    /// Empty text, a truncated object, a JSON array, the literal null and a Map of the wrong type
    /// must all fail to parse.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("{")]
    [InlineData("[]")]
    [InlineData("null")]
    [InlineData("{\"Map\": 3}")]
    public void TryReadRejectsMalformedJson(string json)
    {
        Assert.False(SandboxScenario.TryRead(json, out var scenario, out var error));
        Assert.Null(scenario);
        Assert.False(string.IsNullOrEmpty(error));
    }

    /// <summary>
    /// Well-formed JSON that breaks layout rules: a blank map, a null Characters list, a null
    /// entry, and Team 2.
    /// </summary>
    [Theory]
    [InlineData("{\"Map\": \"\", \"Characters\": []}")]
    [InlineData("{\"Map\": \"Roof\", \"Characters\": null}")]
    [InlineData("{\"Map\": \"Roof\", \"Characters\": [null]}")]
    [InlineData("{\"Map\": \"Roof\", \"Characters\": [{\"Packet\": \"PeaShooter\", \"Team\": 2}]}")]
    public void TryReadRejectsInvalidLayouts(string json)
    {
        Assert.False(SandboxScenario.TryRead(json, out var scenario, out var error));
        Assert.Null(scenario);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public void PlacementRules()
    {
        Assert.True(Placement().Validate(null, out var error), error);
        Assert.Null(error);
        // Each entry breaks one rule: a blank packet, Team outside 0..1, Facing 0, HealthScale of
        // 0, NaN or 101, a negative or infinite ActionSpeed, a NaN OffsetX, and a Column or Row of
        // 0.
        var broken = new List<SandboxPlacement>
        {
            Placement(" "),
            new() { Packet = "PeaShooter", Team = 2 },
            new() { Packet = "PeaShooter", Team = -1 },
            new() { Packet = "PeaShooter", Facing = 0 },
            new() { Packet = "PeaShooter", HealthScale = 0 },
            new() { Packet = "PeaShooter", HealthScale = double.NaN },
            new() { Packet = "PeaShooter", HealthScale = 101 },
            new() { Packet = "PeaShooter", ActionSpeed = -1 },
            new() { Packet = "PeaShooter", ActionSpeed = double.PositiveInfinity },
            new() { Packet = "PeaShooter", OffsetX = float.NaN },
            new() { Packet = "PeaShooter", Column = 0 },
            new() { Packet = "PeaShooter", Row = 0 },
        };
        foreach (var placement in broken)
        {
            Assert.False(placement.Validate(null, out error));
            Assert.False(string.IsNullOrEmpty(error));
        }
        // The edges stay valid: Team 1, Facing -1, HealthScale exactly 100 and ActionSpeed 0.25.
        Assert.True(new SandboxPlacement { Packet = "PeaShooter", Team = 1, Facing = -1, HealthScale = 100, ActionSpeed = 0.25 }.Validate(null, out _));
    }

    [Fact]
    public void ScenarioRules()
    {
        Assert.True(Scenario(Placement(), Placement()).Validate(out var error), error);
        // A default scenario passes, and CopiesAreIndependent shows its default Map is
        // "Frontlawn".
        Assert.True(new SandboxScenario().Validate(out _));
        Assert.False(new SandboxScenario { Map = " " }.Validate(out error));
        Assert.NotNull(error);
        Assert.False(Scenario(Placement(), null).Validate(out _));
        // A placement's own error is the layout's error.
        var bad = new SandboxPlacement { Packet = "PeaShooter", Facing = 2 };
        bad.Validate(null, out var placementError);
        Assert.False(Scenario(Placement(), bad).Validate(out error));
        Assert.Equal(placementError, error);

        // 500 placements is the most Validate accepts; the 501st makes it fail.
        var full = Scenario();
        for (var index = 0; index < 500; index++)
            full.Characters.Add(Placement());
        Assert.True(full.Validate(out _));
        full.Characters.Add(Placement());
        Assert.False(full.Validate(out _));
    }

    [Fact]
    public void CopiesAreIndependent()
    {
        var original = Scenario(new SandboxPlacement { Packet = "PeaShooter", Column = 2, Team = 1 });
        var copy = original.Copy();
        Assert.Equal(original.ToJson(), copy.ToJson());

        // Every level of the copy changes here: scalars, a placement inside the list, and the list
        // itself. The original must keep its values, so the list and its placements are copied,
        // not shared.
        copy.Map = "Roof";
        copy.AllowStacking = false;
        copy.Characters[0].Column = 7;
        copy.Characters.Add(Placement());
        Assert.Equal("Frontlawn", original.Map);
        Assert.True(original.AllowStacking);
        Assert.Single(original.Characters);
        Assert.Equal(2, original.Characters[0].Column);

        var placement = original.Characters[0];
        var placementCopy = placement.Copy();
        placementCopy.Team = 0;
        Assert.Equal(1, placement.Team);
        Assert.Equal(placement.Packet, placementCopy.Packet);
    }
}
