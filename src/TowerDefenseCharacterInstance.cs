using System;
using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// The model of a character in battle: hitpoints, armour and the flags the battle reads. The
/// character (its view) creates it from its config and is called back when the body or an armour
/// piece reaches a damage point, empties, or dies.
/// </summary>
public partial class TowerDefenseCharacterInstance : Resource
{
    public TowerDefenseCharacter character;

    public double hitpoints, hitpointsSave, hitpointsNearDeath;
    // The enemy hitpoint tier / transform factor the hitpoints were scaled by.
    public double hitpointScale = 1;
    public int maskFlags = 1, collisionFlags = 1, elementFlags, physiqueTypeFlags, unUseBuffFlags;
    // maskFlags as they were when the character started dying (maskFlags turns to DYING then).
    public int? MaskFlagsAtDeath;
    public TowerDefenseEnum.CHARACTER_HEIGHT height = TowerDefenseEnum.CHARACTER_HEIGHT.NORMAL;
    public TowerDefenseEnum.ZOMBIE_PHYSIQUE zombiePhysique = TowerDefenseEnum.ZOMBIE_PHYSIQUE.NOONE;
    public PackedScene ashScene;
    // Damage a spike on this character deals to what steps on it; -1 for none.
    public double spikeHurt = -1;
    // Factor on damage this character deals to armour-breaking attackers.
    public double dealHurtScale = 1;
    public double shieldValue;
    public bool hypnoses, hologram, wakeUp, invincibleHurt, invincibleSmash;
    public bool die, nearDie;
    public readonly List<TowerDefenseArmorInstance> armorList = new();

    // Properties rather than fields: old mod assemblies that bound the fields are rejected at load.
    public bool invincible { get; set; }
    public bool canBeCollection { get; set; } = true;
    public bool sleep { get; set; }

    // Damage points (name -> remaining-hitpoint fraction) not reached yet.
    private readonly Dictionary<string, double> _pendingDamagePoints = new();

    public TowerDefenseCharacterInstance() { }

    public TowerDefenseCharacterInstance(TowerDefenseCharacter owner, TowerDefenseCharacterConfig config, double scale)
    {
        character = owner;
        hitpointScale = scale;
        if (config != null)
        {
            hitpoints = hitpointsSave = config.hitpoints * scale;
            hitpointsNearDeath = config.hitpointsNearDeath * scale;
            maskFlags = config.maskFlags;
            collisionFlags = config.collisionFlags;
            elementFlags = (int)config.elementFlags;
            physiqueTypeFlags = config.physiqueTypeFlags;
            unUseBuffFlags = config.unUseBuffFlags;
            if (config is TowerDefenseZombieConfig zombieConfig)
                zombiePhysique = zombieConfig.physique;
        }
        foreach (var armor in owner.armorSlots)
        {
            if (armor != null)
                armorList.Add(new TowerDefenseArmorInstance(armor) { owner = this });
        }
        foreach (var point in owner.damagePoints)
            _pendingDamagePoints[point.Key] = point.Value;
    }

    public bool IsFootballSeries => (physiqueTypeFlags & (int)TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE.FOOTBALL) != 0;

    public bool HasAnyArmor => armorList.Exists(armor => !armor.isRemove);

    public bool ArmorHas(string armorName) => FindArmor(armorName) != null;

    internal TowerDefenseArmorInstance FindArmor(string armorName)
    {
        foreach (var armor in armorList)
            if (!armor.isRemove && armor.ArmorName == armorName) return armor;
        return null;
    }

    // Wears a piece of armour with the flag.
    public bool HasArmorWith(TowerDefenseEnum.ARMOR_METHOD_FLAGS flag) => armorList.Exists(armor => !armor.isRemove && armor.Has(flag));

    /// <summary>Takes the armour off; with drop set the character lets it fall (view effect).</summary>
    public void ArmorDelete(string armorName, bool drop = false)
    {
        var armor = FindArmor(armorName);
        if (armor == null)
            return;
        armor.isRemove = true;
        character?.ArmorRemoved(armor, drop);
    }

    /// <summary>
    /// Hitpoints a projectile with these damage flags has to go through: the body plus the armour
    /// it does not bypass.
    /// </summary>
    public double GetProjectileDamageableDurability(int damageFlags)
    {
        double durability = Math.Max(0, hitpoints);
        if ((damageFlags & DamageFlags.IGNORE_SHIELD) != 0)
            return durability;
        foreach (var armor in armorList)
        {
            if (!armor.isRemove && armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.DAMAGEABLE))
                durability += Math.Max(0, armor.hitPoints);
        }
        return durability;
    }

    /// <summary>
    /// Lets the armour absorb the damage (shields first, then helmets) and returns what passes on
    /// to the body.
    /// </summary>
    public double ApplyDealHurtReduce(double damage)
    {
        for (int pass = 0; pass < 2 && damage > 0; pass++)
        {
            var flag = pass == 0 ? TowerDefenseEnum.ARMOR_METHOD_FLAGS.SHIELD : TowerDefenseEnum.ARMOR_METHOD_FLAGS.HELM;
            foreach (var armor in armorList)
            {
                if (damage <= 0 || armor.isRemove || !armor.Has(flag) || !armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.DAMAGEABLE))
                    continue;
                double absorbed = Math.Min(armor.hitPoints, damage);
                armor.hitPoints -= absorbed;
                // PASSDAMAGE armour lets the whole hit through; ABSORBOVERFLOW swallows the excess.
                if (!armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.PASSDAMAGE))
                    damage = armor.Has(TowerDefenseEnum.ARMOR_METHOD_FLAGS.ABSORBOVERFLOW) ? 0 : damage - absorbed;
                ArmorDamaged(armor);
                var change = new ValriLioArmorChanged(ValriLioCharacters.GetHandle(character), armor.ArmorName, armor.hitPoints + absorbed, armor.hitPoints, armor.isRemove, "Hurt");
                ValriLioExtensions.Notify(ValriLioCombatPoints.ArmorChanged, change);
                ValriLioExtensions.Notify(ValriLioCombatPoints.ArmorObserved, change);
                character?.OnArmorHurt?.Invoke((int)absorbed, character.GlobalPosition);
            }
        }
        return Math.Max(0, damage);
    }

    internal void ArmorDamaged(TowerDefenseArmorInstance armor)
    {
        var points = armor.slotConfig?.damagePoints ?? System.Array.Empty<float>();
        while (armor.stage < points.Length && armor.hitPoints <= armor.hitpointsSave * points[armor.stage])
            character?.ArmorDamagePointReach(armor.ArmorName, ++armor.stage);
        if (armor.hitPoints <= 0)
        {
            character?.ArmorHitpointsEmpty(armor.ArmorName);
            if (!armor.isRemove)
                ArmorDelete(armor.ArmorName, true);
        }
    }

    /// <summary>Damage that an invincible character ignores; returns the damage taken.</summary>
    public double DealHurt(double num, bool playAudio = true, Vector2 velocity = default, bool hurtArmor = true)
    {
        if (invincible || invincibleHurt)
            return 0;
        return SkipInvincibleDealHurt(num, hurtArmor);
    }

    /// <summary>Damage that goes through invincibility; returns the damage taken.</summary>
    public double SkipInvincibleDealHurt(double num, bool hurtArmor = true)
    {
        if (die || num <= 0 || !double.IsFinite(num))
            return 0;
        double before = hitpoints + (hurtArmor ? ArmorHitpoints() + shieldValue : 0);
        double body = hurtArmor ? ApplyDealHurtReduce(AbsorbShield(ref shieldValue, num)) : num;
        if (body > 0)
        {
            hitpoints -= body;
            character?.BodyHurt(body);
            CheckDamagePoints();
        }
        double dealt = before - (Math.Max(0, hitpoints) + (hurtArmor ? ArmorHitpoints() + shieldValue : 0));
        if (hitpoints <= 0)
        {
            die = true;
            character?.Die();
        }
        else if (!nearDie && hitpointsNearDeath > 0 && hitpoints <= hitpointsNearDeath)
        {
            nearDie = true;
            character?.NearDie();
        }
        return dealt;
    }

    /// <summary>A magnet shield takes the damage first; returns what passes on to the armour.</summary>
    public static double AbsorbShield(ref double shield, double damage)
    {
        double absorbed = Math.Clamp(shield, 0, damage);
        shield -= absorbed;
        return damage - absorbed;
    }

    private double ArmorHitpoints()
    {
        double sum = 0;
        foreach (var armor in armorList)
            if (!armor.isRemove) sum += Math.Max(0, armor.hitPoints);
        return sum;
    }

    private void CheckDamagePoints()
    {
        if (_pendingDamagePoints.Count == 0 || hitpointsSave <= 0)
            return;
        double fraction = hitpoints / hitpointsSave;
        List<string> reached = null;
        foreach (var point in _pendingDamagePoints)
        {
            if (fraction <= point.Value)
                (reached ??= new()).Add(point.Key);
        }
        if (reached == null)
            return;
        foreach (var name in reached)
        {
            _pendingDamagePoints.Remove(name);
            character?.DamagePointReach(name);
        }
    }

    /// <summary>
    /// After healing: hitpoints are capped at the maximum, and damage points above the new level
    /// (and near-death) are armed again.
    /// </summary>
    public void RefreshAfterBodyHealing(double oldHitpoints)
    {
        hitpoints = Math.Min(hitpoints, hitpointsSave);
        if (hitpoints <= oldHitpoints || character == null)
            return;
        double fraction = hitpointsSave > 0 ? hitpoints / hitpointsSave : 1;
        foreach (var point in character.damagePoints)
        {
            if (fraction > point.Value)
                _pendingDamagePoints[point.Key] = point.Value;
        }
        if (nearDie && hitpoints > hitpointsNearDeath)
            nearDie = false;
        character.DamagePointRefresh(fraction);
        character.OnBodyHealthRestored(oldHitpoints);
    }
}
