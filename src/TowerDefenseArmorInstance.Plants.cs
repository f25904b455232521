using System;
using Godot;

// Damage dealt to one armour piece alone (a balloon's colour, a plant's thorns).
public partial class TowerDefenseArmorInstance
{
    public TowerDefenseCharacterInstance owner;

    /// <summary>The piece takes num (up to its hitpoints); returns what it took.</summary>
    public double Hurt(double num, bool playAudio = true, Vector2 velocity = default, bool hurtArmor = true)
    {
        if (!hurtArmor || isRemove || owner == null || num <= 0 || !double.IsFinite(num))
            return 0;
        double taken = Math.Min(hitPoints, num);
        hitPoints -= taken;
        owner.ArmorDamaged(this);
        var character = owner.character;
        if (GodotObject.IsInstanceValid(character))
            character.OnArmorHurt?.Invoke((int)taken, character.GlobalPosition + velocity);
        if (playAudio)
            AudioManager.Instance?.AudioPlay("SplatNormal", AudioManagerEnum.TYPE.SFX);
        return taken;
    }
}
