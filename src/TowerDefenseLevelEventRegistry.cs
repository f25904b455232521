using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Level events built into the game, created by name before the resource table is consulted.
/// "X" names the concrete event class TowerDefenseLevelEventX (in any namespace).
/// </summary>
public static class TowerDefenseLevelEventRegistry
{
    private const string Prefix = "TowerDefenseLevelEvent";
    private static Dictionary<string, Type> _types;

    public static TowerDefenseLevelEventBase Create(string eventName)
    {
        if (string.IsNullOrWhiteSpace(eventName)) return null;
        _types ??= typeof(TowerDefenseLevelEventBase).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(TowerDefenseLevelEventBase).IsAssignableFrom(t) && t.Name.StartsWith(Prefix, StringComparison.Ordinal))
            .GroupBy(t => t.Name[Prefix.Length..], StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return _types.TryGetValue(eventName, out Type type) ? (TowerDefenseLevelEventBase)Activator.CreateInstance(type) : null;
    }
}
