using Godot;

// Damage entry points and the hooks the model calls while the character is hurt.
public partial class TowerDefenseCharacter
{
    /// <summary>
    /// Plain damage (explosions, crushes, ticks). Goes through the battle's damage pipeline;
    /// returns the damage taken.
    /// </summary>
    public double Hurt(double num, bool playAudio = true, Vector2 velocity = default, bool hurtArmor = true, double hurtSpikeValue = -1)
    {
        var pipeline = TowerDefenseManager.Instance?.damagePipeline;
        return pipeline != null
            ? pipeline.ApplyHurt(this, num, playAudio, velocity, hurtArmor, true, hurtSpikeValue)
            : instance?.DealHurt(num, playAudio, velocity, hurtArmor) ?? 0;
    }

    /// <summary>
    /// A projectile hit. Shots flagged to go past the shield skip the armour, and shots that
    /// suppress deathrattles kill without death effects. Returns the damage taken.
    /// </summary>
    public virtual double ProjectileHurt(in ProjectileHitInfo info, TowerDefenseProjectileConfig projectileConfig, bool playSplatAudio = true, Vector2 velocity = default, bool isRange = false)
    {
        if (instance == null || die || isDestroy)
            return 0;
        if ((info.damageFlags & DamageFlags.SUPPRESS_DEATHRATTLES) != 0)
            suppressDeathrattles = true;
        bool hurtArmor = (info.damageFlags & DamageFlags.IGNORE_SHIELD) == 0;
        double life = instance.hitpoints;
        // A body or worn armour that cannot be penetrated ends a piercing shot.
        bool stopsShot = (instance.physiqueTypeFlags & (int)TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE.CANT_PENETRATE) != 0
            || hurtArmor && instance.HasArmorWith(TowerDefenseEnum.ARMOR_METHOD_FLAGS.CANT_PENETRATE);
        double dealt;
        using (new DamageContactScope(this, cell))
            dealt = Hurt(info.damage, playSplatAudio, velocity, hurtArmor);
        if (stopsShot)
            info.onSourceDespawn?.Invoke();
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.ProjectileHit(info.fireCharacter, this, projectileConfig?.name,
            System.Math.Max(0, life - System.Math.Max(0, instance.hitpoints)), null, info.attribution);
        return dealt;
    }

    /// <summary>
    /// A jalapeno fire along the row of gridPos: every living character not of camp there takes
    /// num fire damage, and what it kills is burnt to ash.
    /// </summary>
    public static void CreateJalapenoFire(TowerDefenseEnum.CHARACTER_CAMP camp, Vector2I gridPos, double num)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || !TowerDefenseManager.HasGameplayAuthority || num <= 0)
            return;
        foreach (var target in manager.GetCharacterLineList(gridPos.Y))
        {
            if (!IsInstanceValid(target) || target.camp == camp || target.IsDie())
                continue;
            target.Hurt(num, true, default, true);
            if (target.die)
                TowerDefenseManager.CreateCharacterAshEffect(target);
        }
    }

    /// <summary>The attacker deals num of the given kind ("Eat", "Smash" ...) to this character.</summary>
    public virtual void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        double dealt = Hurt(num, true, default, type != "Smash");
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Attack(character, this, type, "hit");
        if (IsInstanceValid(character))
            TowerDefenseManager.ApplyMapAttackDpsLifesteal(character, dealt);
    }

    /// <summary>The body lost num hitpoints.</summary>
    public virtual void BodyHurt(double num)
    {
        EmitBodyHurt(num);
        showHealthComponent?.MarkDirty();
    }

    /// <summary>The body fell to a damage point (e.g. a zombie losing its arm).</summary>
    public virtual void DamagePointReach(string damagePointName)
    {
        if (IsInstanceValid(sprite))
            sprite.SetFliter(damagePointName, false);
    }

    /// <summary>After healing: parts of damage points above the new hitpoint fraction show again.</summary>
    public virtual void DamagePointRefresh(double fraction)
    {
        if (!IsInstanceValid(sprite))
            return;
        foreach (var point in damagePoints)
            if (fraction > point.Value)
                sprite.SetFliter(point.Key, true);
    }

    /// <summary>An armour piece reached its next worn stage (1, 2, ...).</summary>
    public virtual void ArmorDamagePointReach(string armorName, int stage)
    {
        if (IsInstanceValid(sprite))
            sprite.SetFliter($"{armorName}{stage}", true);
    }

    /// <summary>An armour piece has no hitpoints left (it is removed right after).</summary>
    public virtual void ArmorHitpointsEmpty(string armorName) { }

    /// <summary>The model took an armour piece off: hide it on the sprite.</summary>
    public virtual void ArmorRemoved(TowerDefenseArmorInstance armor, bool drop)
    {
        if (IsInstanceValid(sprite))
            sprite.SetFliter(armor.ArmorName, false);
        showHealthComponent?.MarkDirty();
    }
}
