/*
 * Maps ground-path type names, matched case-insensitively, to factories; Create builds a new path
 * for a known name and returns null for a null or unknown one.
 */
using System;
using System.Collections.Generic;
using Godot;

public static class GroundPathRegistry
{
    private static readonly Dictionary<string, Func<TowerDefenseGroundPath>> Factories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Ice"] = () => (_iceScene ??= GD.Load<PackedScene>("uid://b7eq2mfpja1dy"))
                .Instantiate<TowerDefenseIceCap>()
        };

    private static PackedScene _iceScene;

    public static void Register(string type, Func<TowerDefenseGroundPath> factory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(type);
        ArgumentNullException.ThrowIfNull(factory);
        // Add throws on a duplicate, so even "ice" cannot replace the built-in entry.
        Factories.Add(type, factory);
    }

    public static bool IsRegistered(string type) => type != null && Factories.ContainsKey(type);

    public static TowerDefenseGroundPath Create(string type) =>
        type == null || !Factories.TryGetValue(type, out var factory)
            ? null
            : factory();
}
