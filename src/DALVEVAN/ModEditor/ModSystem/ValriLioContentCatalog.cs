using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Level catalogs that mods register (category "catalog": chapters holding levels, each level
/// naming a registered "level" content key per difficulty), and content ownership lookups.
/// </summary>
public static class ValriLioContentCatalog
{
    public sealed record Catalog(string OwnerModId, string EffectiveOwnerModId, string Key, Godot.Collections.Dictionary Data);

    public static IReadOnlyList<Catalog> GetCatalogs()
        => ValriLioRuntimeRegistry.GetRegistrations().GetValueOrDefault("catalog")?.Values
            .Where(item => item.IsEffective && item.Value is Godot.Collections.Dictionary)
            .OrderBy(item => item.Order)
            .Select(item => new Catalog(item.ContentId.IsBuiltIn ? item.OwnerMod : item.ContentId.ProviderModId, item.OwnerMod,
                item.ContentId.Key, (Godot.Collections.Dictionary)item.Value))
            .ToArray() ?? [];

    /// <summary>The mod whose registration of this content is effective, or "" for game content.</summary>
    public static string GetContentOwner(string category, string runtimeKey)
        => ValriLioRuntimeRegistry.TryResolve(category, runtimeKey, out var registration) ? registration.OwnerMod : "";

    /// <summary>Finds the level of the identity and returns its registered config for the difficulty.</summary>
    public static bool TryResolve(ValriLioLevelIdentity identity, out TowerDefenseLevelBaseConfig level, out string diagnostic)
    {
        level = null;
        var catalog = GetCatalogs().FirstOrDefault(item => string.Equals(item.OwnerModId, identity.OwnerModId, StringComparison.OrdinalIgnoreCase) && item.Key == identity.CatalogKey);
        var entry = catalog?.Data.GetValueOrDefault("Chapter", new Godot.Collections.Array()).AsGodotArray()
            .SelectMany(chapter => chapter.AsGodotDictionary().GetValueOrDefault("Level", new Godot.Collections.Array()).AsGodotArray())
            .Select(item => item.AsGodotDictionary())
            .FirstOrDefault(item => item.GetValueOrDefault("SaveKey", "").AsString() == identity.LevelSaveKey);
        string key = entry?.GetValueOrDefault("Level", new Godot.Collections.Dictionary()).AsGodotDictionary()
            .GetValueOrDefault(identity.Difficulty, "").AsString() ?? "";
        diagnostic = catalog is null ? "关卡目录不存在。" : entry is null ? "目录中没有该关卡。" : key.Length == 0 ? "关卡没有该难度。" : "";
        if (diagnostic.Length == 0 && ValriLioRuntimeRegistry.TryResolve("level", new ValriLioContentId(identity.OwnerModId, "level", key).RuntimeKey, out var registration))
            level = registration.Value as TowerDefenseLevelBaseConfig;
        if (diagnostic.Length == 0 && !GodotObject.IsInstanceValid(level)) diagnostic = "关卡配置未注册：" + key;
        return diagnostic.Length == 0;
    }
}
