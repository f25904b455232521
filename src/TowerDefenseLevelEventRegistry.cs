using System;
using System.Collections.Generic;

/// <summary>
/// Level events built into the game, created by name before the resource table is consulted.
/// A name resolves to the TowerDefenseLevelEvent class of that name.
/// </summary>
public static class TowerDefenseLevelEventRegistry
{
    private static readonly Dictionary<string, Type> Types = new(StringComparer.Ordinal);

    public static TowerDefenseLevelEventBase Create(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return null;
        if (!Types.TryGetValue(eventName, out Type type))
        {
            type = Type.GetType("TowerDefenseLevelEvent" + eventName) ?? Type.GetType(eventName);
            if (type != null && (type.IsAbstract || !typeof(TowerDefenseLevelEventBase).IsAssignableFrom(type))) type = null;
            Types[eventName] = type;
        }
        return type == null ? null : (TowerDefenseLevelEventBase)Activator.CreateInstance(type);
    }
}
