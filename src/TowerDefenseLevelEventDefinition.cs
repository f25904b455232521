/*
 * Immutable description of an event kind: its id, display key and .NET type, plus an internal
 * factory that builds a new event instance.
 */
using System;
using Godot;

public sealed class TowerDefenseLevelEventDefinition
{
    internal TowerDefenseLevelEventDefinition(
        string id,
        string displayKey,
        Type eventType,
        Func<TowerDefenseLevelEventBase> factory)
    {
        Id = id;
        DisplayKey = displayKey;
        EventType = eventType;
        Factory = factory;
    }

    public string Id { get; }

    public string DisplayKey { get; }

    public Type EventType { get; }

    internal Func<TowerDefenseLevelEventBase> Factory { get; }
}
