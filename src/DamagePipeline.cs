using System;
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
        // Without hurtBody only the armour takes the hit.
        double dealt = hurtBody
            ? character.instance.DealHurt(num, playAudio, velocity, hurtArmor)
            : num - character.instance.ApplyDealHurtReduce(num);
        // A spike worn down by what stepped on it: its remaining spike damage follows the hit.
        if (hurtSpikeValue >= 0)
            character.instance.spikeHurt = Math.Max(0, hurtSpikeValue - dealt);
        return dealt;
    }
}
