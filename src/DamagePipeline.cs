using System;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The one path plain damage takes in battle: the character's armour and body, and the spike
/// wear of spiked characters.
/// </summary>
public sealed class DamagePipeline
{
    /// <summary>Returns the damage the character took.</summary>
    public double ApplyHurt(TowerDefenseCharacter character, double num, bool playAudio, Vector2 velocity, bool hurtArmor, bool hurtBody, double hurtSpikeValue)
    {
        if (!GodotObject.IsInstanceValid(character) || !GodotObject.IsInstanceValid(character.instance) || character.isDestroy)
            return 0;
        if (!double.IsFinite(num) || num <= 0)
            return 0;
        // Mods see the hit before it lands: the legacy hook first, then the combat modifier.
        double requested = num;
        var request = new ValriLioDamageRequest { Target = character, Amount = num };
        num = ValriLioRuntimeSession.Current?.Hooks.Run(ValriLioHookPoints.DamageCalculation, request, item => item.Amount) ?? num;
        if (request.DamageLimit >= 0) num = Math.Min(num, request.DamageLimit);
        var handle = ValriLioCharacters.GetHandle(character);
        num = ValriLioExtensions.Modify(ValriLioCombatPoints.Damage, new ValriLioDamageValue(handle, default, "Hurt", num)).Amount;
        double life = character.instance.hitpoints;
        bool wasDead = character.instance.die;
        double dealt = character.instance.DealHurt(num, playAudio, velocity, hurtArmor);
        double lifeLost = Math.Max(0, life - Math.Max(0, character.instance.hitpoints));
        ValriLioCombat.Life(character.instance, life, "Hurt", null);
        ValriLioExtensions.Notify(ValriLioCombatPoints.DamageApplied, new(handle, default, "Hurt", requested, num, lifeLost,
            Math.Max(0, dealt - lifeLost), 0, dealt <= 0, !wasDead && character.instance.die));
        // A spike worn down by what stepped on it: its remaining spike damage follows the hit.
        if (hurtSpikeValue >= 0)
            character.instance.spikeHurt = Math.Max(0, hurtSpikeValue - dealt);
        return dealt;
    }
}
