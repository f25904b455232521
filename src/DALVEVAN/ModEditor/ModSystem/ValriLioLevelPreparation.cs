/*
 * Makes deep copies of level configs and keeps a weak map from each prepared or linked copy back
 * to its original, so later copies start from the unmodified source. PrepareForLaunch records the
 * copy first. Only on a host with handlers does it merge the exported state into the data payload,
 * pull out the map, sun and wave settings, pass them through the Prepare modifier point and write
 * the result back. Validate is that point's validator, and MapsCompatible decides whether a map
 * swap keeps the grid layout.
 */
using System;
using System.Linq;
using Godot;
using System.Runtime.CompilerServices;
namespace DALVEVAN.ModEditor.ModSystem;

// Prepares level configurations for launch. The source is copied, the copy is
// recorded against its original, and registered modifiers may adjust a small
// set of launch settings that are written back into the copy's data payload.
internal static class ValriLioLevelPreparation
{
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so an entry disappears when its copy is
    /// collected. Linked copies share one PreparationSource instance.
    /// </summary>
    private static readonly ConditionalWeakTable<TowerDefenseLevelBaseConfig, PreparationSource> Prepared = new();

    private sealed record PreparationSource(TowerDefenseLevelBaseConfig Source);

    internal static TowerDefenseLevelBaseConfig CopySelectedSource(TowerDefenseLevelBaseConfig source)
    {
        if (!GodotObject.IsInstanceValid(source))
            throw new ArgumentException("Missing level config.");
        // A config that was never recorded is copied as it stands.
        var selected = Prepared.TryGetValue(source, out var preparation)
            ? preparation.Source
            : source;
        // A prepared copy is traced back to its recorded original before copying.
        return (TowerDefenseLevelBaseConfig)selected.Duplicate(true);
    }

    /// <summary>
    /// The copy is linked only if the source was itself recorded. Otherwise it stays unlinked.
    /// </summary>
    internal static TowerDefenseLevelBaseConfig CopyAuthoritative(TowerDefenseLevelBaseConfig source)
    {
        var copy = (TowerDefenseLevelBaseConfig)source.Duplicate(true);
        AssociateAuthoritativeCopy(copy, source);
        return copy;
    }

    internal static void AssociateAuthoritativeCopy(TowerDefenseLevelBaseConfig received, TowerDefenseLevelBaseConfig prepared)
    {
        // Invalid configs, or the same object passed twice, leave the table untouched.
        if (!GodotObject.IsInstanceValid(received) || !GodotObject.IsInstanceValid(prepared) || ReferenceEquals(received, prepared))
            return;
        // Link the received copy to the same original source as the prepared config.
        if (!Prepared.TryGetValue(prepared, out var preparation))
            return;
        // ConditionalWeakTable.Add throws on an existing key, so any earlier link is removed
        // first.
        Prepared.Remove(received);
        Prepared.Add(received, preparation);
    }

    /// <summary>Return the configuration that must be materialized locally.
    /// A copy of the source is initialized and recorded; when the host has
    /// registered modifiers, their launch settings are applied to the copy.</summary>
    internal static TowerDefenseLevelBaseConfig PrepareForLaunch(TowerDefenseLevelBaseConfig source, bool restoring)
    {
        if (!GodotObject.IsInstanceValid(source))
            throw new ArgumentException("Missing level config.");
        // Already-prepared configs are returned unchanged.
        if (Prepared.TryGetValue(source, out _))
            return source;
        // The copy is initialized and recorded before the modifier check. Even copies that skip
        // the modifier are found by the early return above on a later call.
        var preparedSource = (TowerDefenseLevelBaseConfig)source.Duplicate(true);
        preparedSource.Init();
        Prepared.Add(preparedSource, new(source));
        // Restoration, multiplayer clients and launches without handlers skip
        // the modifier and use the plain prepared copy.
        if (restoring || (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost) || !ValriLioExtensions.HasHandlers(ValriLioLevelPoints.Prepare.Id))
            return preparedSource;
        var exported = preparedSource switch
        {
            TowerDefenseLevelConfig legacy => legacy.Export(),
            TowerDefenseLevelNewConfig graph => graph.Export(),
            _ => throw new InvalidOperationException("Unsupported level configuration type."),
        };

        var json = preparedSource switch
        {
            TowerDefenseLevelConfig legacy => legacy.data,
            TowerDefenseLevelNewConfig graph => graph.data,
            _ => null,
        };
        // The base payload is a deep copy of the existing JSON dictionary, or an empty dictionary
        // if there is none or it is not a dictionary.
        var data = GodotObject.IsInstanceValid(json) && json.Data.VariantType == Variant.Type.Dictionary
            ? json.Data.AsGodotDictionary().Duplicate(true)
            : new Godot.Collections.Dictionary();
        // Merge the exported state over the existing data payload.
        foreach (var (key, entry) in exported)
            data[key] = entry;
        // After this deep copy, the nested feature dictionaries edited below belong to this
        // payload and not to the exported values.
        data = data.Duplicate(true);
        var features = data["Feature"].AsGodotArray();
        // Returns the "Data" dictionary of the first Feature entry whose Name matches, or null.
        // That dictionary is a live reference into data, so the writes further down change data.
        Godot.Collections.Dictionary Find(string name)
        {
            foreach (Variant value in features)
            {
                var item = value.AsGodotDictionary();
                if (item.GetValueOrDefault("Name", "").AsString() == name)
                    return item["Data"].AsGodotDictionary();
            }
            return null;
        }

        var map = Find("Map");
        var sun = Find("Sun");
        var wave = Find("Wave");
        var process = data.GetValueOrDefault("Process", new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("Name", "").AsString();
        // A missing feature gives null for its field. A present feature without the key falls back
        // to a default: a Sun feature with no Begin gives InitialSun 300.
        var original = new ValriLioLevelPreparationValues(
            preparedSource.name,
            process,
            map?.GetValueOrDefault("MapName", "").AsString(),
            sun == null ? null : sun.GetValueOrDefault("Begin", 300L).AsInt64(),
            wave == null ? null : wave.GetValueOrDefault("BeginCol", 20d).AsDouble());
        ValriLioLevelPreparationValues value;
        try
        {
            value = ValriLioExtensions.Modify(ValriLioLevelPoints.Prepare, original, ValriLioExtensions.CreateEventContext(
                ValriLioEventOrigin.InitialBinding,
                ValriLioAuthority.Host,
                "level-prepare"));
        }
        catch (ValriLioHookCallbackException exception)
        {
            preparedSource.Dispose();
            throw new InvalidOperationException("Mod level preparation failed: " + exception.Message, exception);
        }

        // Validate rejects any result whose presence of MapKey, InitialSun or FirstWaveDelay
        // differs from the original. The original has these exactly when the matching feature was
        // found, so the nullable values are set whenever their feature exists.
        if (map != null) map["MapName"] = value.MapKey;
        if (sun != null) sun["Begin"] = value.InitialSun!.Value;
        if (wave != null) wave["BeginCol"] = value.FirstWaveDelay!.Value;
        // The rebuilt payload replaces the copy's data as a new Json object, whichever of the two
        // config types the copy is.
        var feature = new Json { Data = data };
        if (preparedSource is TowerDefenseLevelConfig configValue)
            configValue.data = feature;
        else
            ((TowerDefenseLevelNewConfig)preparedSource).data = feature;
        return preparedSource;
    }

    /// <summary>
    /// LevelKey and ProcessName must stay the same, and each optional field must stay present or
    /// absent. InitialSun may take any value. A changed FirstWaveDelay must be finite and from 0 to
    /// 86400, so changing 20 to 90000 fails.
    /// </summary>
    internal static bool Validate(ValriLioLevelPreparationValues original, ValriLioLevelPreparationValues value)
    {
        if (value == null
            || value.LevelKey != original.LevelKey
            || value.ProcessName != original.ProcessName
            || value.InitialSun.HasValue != original.InitialSun.HasValue
            || value.FirstWaveDelay.HasValue != original.FirstWaveDelay.HasValue
            || (value.MapKey == null) != (original.MapKey == null))
            return false;
        if (value.FirstWaveDelay != original.FirstWaveDelay
            && (!value.FirstWaveDelay.HasValue || !double.IsFinite(value.FirstWaveDelay.Value)
                || value.FirstWaveDelay.Value < 0 || value.FirstWaveDelay.Value > 86400))
            return false;
        // An unchanged map key, including null on both sides, needs no map lookup.
        if (value.MapKey == original.MapKey)
            return true;
        // A changed map key needs a valid manager, a non-blank new key, and compatible configs for
        // the old and new keys.
        var manager = TowerDefenseManager.Instance;
        return GodotObject.IsInstanceValid(manager)
            && !string.IsNullOrWhiteSpace(value.MapKey)
            && MapsCompatible(manager.GetMapConfig(original.MapKey), manager.GetMapConfig(value.MapKey));
    }

    /// <summary>
    /// Two maps are compatible when their grid and layout fields match and each cell config matches
    /// the cell at the same index.
    /// </summary>
    internal static bool MapsCompatible(TowerDefenseMapConfig before, TowerDefenseMapConfig after)
    {
        if (!GodotObject.IsInstanceValid(before) || !GodotObject.IsInstanceValid(after)
            || before.gridNum != after.gridNum || before.gridBeginPos != after.gridBeginPos
            || before.gridSize != after.gridSize || before.mapOffset != after.mapOffset
            || before.mapSize != after.mapSize || before.plantOffset != after.plantOffset
            || before.edge != after.edge || !before.lineUse.SequenceEqual(after.lineUse)
            || before.cellConfig.Count != after.cellConfig.Count)
            return false;
        for (var index = 0; index < before.cellConfig.Count; index++)
        {
            var b = before.cellConfig[index];
            var a = after.cellConfig[index];
            // The same cell object on both sides is accepted without checking its fields.
            if (ReferenceEquals(b, a))
                continue;
            if (!GodotObject.IsInstanceValid(b) || !GodotObject.IsInstanceValid(a)
                || b.pos != a.pos || b.ElementFlags != a.ElementFlags || !b.gridType.SequenceEqual(a.gridType))
                return false;
            // Two different curve objects pass only if both are valid and share a non-empty
            // ResourcePath. Two distinct unsaved curves fail.
            if (!ReferenceEquals(b.groundHeightCurve, a.groundHeightCurve)
                && (!GodotObject.IsInstanceValid(b.groundHeightCurve) || !GodotObject.IsInstanceValid(a.groundHeightCurve)
                    || string.IsNullOrEmpty(b.groundHeightCurve.ResourcePath)
                    || b.groundHeightCurve.ResourcePath != a.groundHeightCurve.ResourcePath))
                return false;
        }
        return true;
    }
}
