using System.Reflection;
using Godot;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Combat glue between the game's characters and buffs and the combat extension points. A buff's
/// duration is its "time" field (-1 meaning unlimited where the buff starts so), its elapsed time
/// "currentTime", and its strength the first of "strength" or "timeScaleValue" it declares.
/// </summary>
public static class ValriLioCombat
{
    private static readonly string[] StrengthFields = ["strength", "timeScaleValue"];

    /// <summary>Combat commands and host points act only in single-player or on the host.</summary>
    public static bool Host => !Global.IsMultiplayerMode || MultiPlayerManager.IsHost;

    private static FieldInfo? Field(TowerDefenseCharacterBuffConfig buff, string name)
        => buff.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance) is { FieldType: var type } field && type == typeof(double) ? field : null;

    private static FieldInfo? StrengthField(TowerDefenseCharacterBuffConfig buff)
    {
        foreach (string name in StrengthFields)
            if (Field(buff, name) is { } field) return field;
        return null;
    }

    public static ValriLioEffectParameters Parameters(TowerDefenseCharacter character, TowerDefenseCharacterBuffConfig buff)
    {
        var duration = (double?)Field(buff, "time")?.GetValue(buff);
        var strength = (double?)StrengthField(buff)?.GetValue(buff);
        return new(ValriLioCharacters.GetHandle(character), buff.key, duration, strength, duration == -1);
    }

    public static double? Elapsed(TowerDefenseCharacterBuffConfig buff) => (double?)Field(buff, "currentTime")?.GetValue(buff);

    public static void ApplyParameters(TowerDefenseCharacterBuffConfig buff, ValriLioEffectParameters parameters)
    {
        if (parameters.Duration is { } duration) Field(buff, "time")?.SetValue(buff, duration);
        if (parameters.Strength is { } strength) StrengthField(buff)?.SetValue(buff, strength);
    }

    /// <summary>Reports a buff applied, refreshed or removed: to the host's handlers and to every peer's local observers.</summary>
    public static void Effect(TowerDefenseCharacter character, TowerDefenseCharacterBuffConfig buff, ValriLioEffectChange change)
    {
        if (!ValriLioExtensions.HasHandlers(ValriLioCombatPoints.EffectChanged.Id) && !ValriLioExtensions.HasHandlers(ValriLioCombatPoints.EffectObserved.Id)) return;
        var parameters = Parameters(character, buff);
        var changed = new ValriLioEffectChanged(parameters.Target, parameters.Key, change, parameters.Duration, parameters.Strength);
        ValriLioExtensions.Notify(ValriLioCombatPoints.EffectChanged, changed);
        ValriLioExtensions.Notify(ValriLioCombatPoints.EffectObserved, changed);
    }

    /// <summary>Reports a hit point change: to the host's handlers, and to every peer's local observers.</summary>
    public static void Life(TowerDefenseCharacterInstance instance, double before, string cause, ValriLioEventContext? context)
    {
        if (!GodotObject.IsInstanceValid(instance) || before == instance.hitpoints
            || !ValriLioExtensions.HasHandlers(ValriLioCombatPoints.LifeChanged.Id) && !ValriLioExtensions.HasHandlers(ValriLioCombatPoints.LifeObserved.Id)) return;
        var change = new ValriLioLifeChanged(ValriLioCharacters.GetHandle(instance.character), before, instance.hitpoints, cause ?? "");
        ValriLioExtensions.Notify(ValriLioCombatPoints.LifeChanged, change, context);
        ValriLioExtensions.Notify(ValriLioCombatPoints.LifeObserved, change, context);
    }
}
