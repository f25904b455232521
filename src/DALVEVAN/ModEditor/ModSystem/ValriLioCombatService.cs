/*
 * Exposes combat queries and commands for characters reached through entity handles. The read
 * methods resolve the handle to a live character and build snapshots directly. They return empty
 * lists when the target is missing, dead or destroyed. Each mutating method checks its arguments
 * first and returns an already-rejected result without touching the game. Otherwise it passes a
 * command name, a body lambda, a guard lambda and the target id to ExecuteCommand on the owner
 * string. The bodies read hitpoints or buff presence before and after the host call, so the result
 * reports the change that actually happened.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DALVEVAN.ModEditor.ModSystem;

public sealed class ValriLioCombatService
{
    private readonly string _owner;

    internal ValriLioCombatService(string owner) => _owner = owner;
    /// <summary>
    /// Succeeds only when the handle maps to a character whose Godot instance is still valid, not
    /// dying and not destroyed. The &amp;&amp; chain short-circuits, so target.instance is read
    /// only after TryResolve has succeeded.
    /// </summary>
    private static bool Resolve(ValriLioEntityHandle handle, out TowerDefenseCharacter target) =>
        ValriLioCharacters.TryResolve(handle, out target)
        && GodotObject.IsInstanceValid(target.instance)
        && !target.instance.die
        && !target.isDestroy;
    /// <summary>
    /// Builds an already-completed task with a default value and the reason, so argument failures
    /// never reach ExecuteCommand.
    /// </summary>
    private static Task<ValriLioCommandResult<T>> Rejected<T>(string reason) =>
        Task.FromResult(new ValriLioCommandResult<T>(ValriLioCommandStatus.Rejected, default, reason));
    public IReadOnlyList<ValriLioEffectSnapshot> GetEffects(ValriLioEntityHandle target)
    {
        if (!Resolve(target, out var character) || character.buff is null) return Array.Empty<ValriLioEffectSnapshot>();
        var result = new List<ValriLioEffectSnapshot>();
        foreach (TowerDefenseCharacterBuffConfig buff in character.buff.buffDictionary.Values)
        {
            if (!GodotObject.IsInstanceValid(buff)) continue;
            var parameters = ValriLioCombat.Parameters(character, buff);
            var elapsed = ValriLioCombat.Elapsed(buff);
            // Remaining time is computed only when the duration is nonnegative and elapsed time is
            // known, and it is clamped at zero. For example, duration 5 and elapsed 7 give 0,
            // while a null or negative duration gives null.
            var remaining = parameters.Duration is >= 0.0 && elapsed.HasValue ? Math.Max(0.0, parameters.Duration.Value - elapsed.Value) : (double?)null;
            result.Add(new(buff.key, parameters.Duration, remaining, parameters.Strength));
        }
        return result.AsReadOnly();
    }
    public IReadOnlyList<ValriLioArmorSnapshot> GetArmor(ValriLioEntityHandle target)
    {
        if (!Resolve(target, out var character)) return Array.Empty<ValriLioArmorSnapshot>();
        var result = new List<ValriLioArmorSnapshot>();
        foreach (TowerDefenseArmorInstance item in character.instance.armorList)
        {
            if (!GodotObject.IsInstanceValid(item) || item.isRemove) continue;
            result.Add(new(item.slotConfig?.armorName ?? "", item.hitPoints, item.hitpointsSave, item.armorMethodFlags));
        }
        return result.AsReadOnly();
    }
    public Task<ValriLioCommandResult<double>> Damage(ValriLioEntityHandle target, double amount)
    {
        // NaN, infinities, negatives and anything above float.MaxValue are rejected; for example,
        // -1 and NaN both fail.
        if (!double.IsFinite(amount) || amount is < 0 or > float.MaxValue)
            return Rejected<double>("Damage must be nonnegative and within the host numeric range.");
        return _owner.ExecuteCommand("combat.damage", () =>
        {
            // The Resolve result is ignored here, so the body depends on the guard lambda's
            // Resolve check having passed.
            Resolve(target, out var character);
            double before = character.instance.hitpoints;
            TowerDefenseManager.Instance!.damagePipeline.ApplyHurt(character, amount, true, default, true, true, -1);
            // Reports hitpoints actually lost. Before 100 and after 70 gives 30, and a hurt that
            // leaves hitpoints unchanged or higher reports 0.
            return Math.Max(0, before - character.instance.hitpoints);
        }, () => ValriLioCombat.Host && Resolve(target, out _) && TowerDefenseManager.Instance?.damagePipeline is not null, target.Id.ToString());
    }
    public Task<ValriLioCommandResult<double>> Heal(ValriLioEntityHandle target, double amount)
    {
        // Unlike Damage, negative amounts pass; only the magnitude is bounded.
        if (!double.IsFinite(amount) || Math.Abs(amount) > float.MaxValue)
            return Rejected<double>("Healing is outside the host numeric range.");
        return _owner.ExecuteCommand("combat.heal", () =>
        {
            Resolve(target, out var character);
            double before = character.instance.hitpoints;
            character.Health(amount);
            // The change is signed, so a negative heal returns a negative number.
            return character.instance.hitpoints - before;
        }, () => ValriLioCombat.Host && Resolve(target, out _), target.Id.ToString());
    }
    public Task<ValriLioCommandResult<bool>> ApplyEffect(ValriLioEntityHandle target, string key, double? duration = null, double? strength = null)
    {
        if (string.IsNullOrWhiteSpace(key) || duration is not null && !double.IsFinite(duration.Value) || strength is not null && !double.IsFinite(strength.Value))
            return Rejected<bool>("Invalid effect parameters.");
        return _owner.ExecuteCommand("combat.effect.apply", () =>
        {
            Resolve(target, out var character);
            var created = TowerDefenseCharacterBuffConfig.CreateBuffByKey(key);
            if (created is null) return false;
            var current = ValriLioCombat.Parameters(character, created);
            // Any argument left null keeps the value the freshly created buff already carries.
            var requested = current with { Duration = duration ?? current.Duration, Strength = strength ?? current.Strength };
            if (!ValriLioCombatPoints.ValidEffect(requested))
            {
                // The rejected buff never reaches the character, so it is disposed here.
                created.Dispose();
                return false;
            }

            ValriLioCombat.ApplyParameters(created, requested);
            character.buff!.AddBuff(created);
            bool restored = character.buff.BuffHas(key);
            // If the buff stored under the key is a different instance, the new one is disposed.
            // The result then reports that the key is present, not that this instance was added.
            if (!ReferenceEquals(character.buff.BuffGet(key), created)) created.Dispose();
            return restored;
        }, () => ValriLioCombat.Host && Resolve(target, out var character) && character.buff is not null, target.Id.ToString());
    }
    public Task<ValriLioCommandResult<bool>> RemoveEffect(ValriLioEntityHandle target, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return Rejected<bool>("Missing effect key.");
        return _owner.ExecuteCommand("combat.effect.remove", () =>
        {
            Resolve(target, out var character);
            bool had = character.buff!.BuffHas(key);
            character.buff.DeleteBuff(key);
            // True only when the key existed before and is gone after, so removing an absent key
            // yields false.
            return had && !character.buff.BuffHas(key);
        }, () => ValriLioCombat.Host && Resolve(target, out var character) && character.buff is not null, target.Id.ToString());
    }
}
