/*
 * Checks ValriLioRuntimeRegistry's ownership rules. Two mods register the same content id in a
 * configured order, and removing the later owner must hand the id back to the earlier one. Content
 * that only the removed owner registered must disappear.
 */
using System;
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Xunit;

// Pure rules of the mod system joins: nothing here may construct a GodotObject or call GD.*.
public class ModSystemJoinTests
{
    [Fact]
    public void RemovedOwnerLeavesTheEarlierRegistrationEffective()
    {
        ValriLioRuntimeRegistry.BeginRegistration();
        // The order dictionary ignores case, so the later RemoveOwner("Failed") matches entries
        // registered as "failed".
        ValriLioRuntimeRegistry.ConfigureOrder(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["first"] = 0, ["failed"] = 1 });
        var zombie = new ValriLioContentId("", "character", "ZombieNormal");
        ValriLioRuntimeRegistry.Register("first", zombie, "first scene");
        ValriLioRuntimeRegistry.Register("failed", zombie, "failed scene");
        ValriLioRuntimeRegistry.Register("failed", new ValriLioContentId("", "character", "ZombieCone"), "cone scene");

        ValriLioRuntimeRegistry.RemoveOwner("Failed");

        Assert.True(ValriLioRuntimeRegistry.TryResolve("character", "ZombieNormal", out var registration));
        Assert.Equal("first", registration.OwnerMod);
        // ZombieCone had no other owner, so nothing resolves once failed is removed.
        Assert.False(ValriLioRuntimeRegistry.TryResolve("character", "ZombieCone", out _));
    }
}
