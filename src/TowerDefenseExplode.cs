using System.Collections.Generic;
using Godot;
using DALVEVAN.ModEditor.ModSystem;
using Godot.Collections;
using static TowerDefenseEnum;

/// <summary>
/// Area blasts: events or projectile damage for every character whose hit box meets the blast rect.
/// </summary>
public static class TowerDefenseExplode
{
    /// <summary>
    /// range is the half-extent in cells (1.5 covers the blast cell and its eight neighbours).
    /// Characters of the owner camp (campType wins over camp; NOONE hits every camp), those in
    /// exclude, and with putOnTheGround those off the ground, are spared; line limits the blast
    /// to one line unless -1; height lifts the blast centre. The blast draws nothing itself: callers
    /// that pass effect show their own visuals. Returns the characters hit.
    /// </summary>
    public static List<TowerDefenseCharacter> CreateExplode(Vector2 pos, Vector2 range, Array<TowerDefenseCharacterEventBase> eventList,
        Array<TowerDefenseCharacter> exclude = null, CHARACTER_CAMP camp = CHARACTER_CAMP.NOONE, int collisionFlags = -1,
        bool effect = true, bool putOnTheGround = false, int line = -1, double height = 0, CHARACTER_CAMP campType = CHARACTER_CAMP.NOONE)
    {
        var hit = new List<TowerDefenseCharacter>();
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager)) return hit;
        CHARACTER_CAMP owner = campType != CHARACTER_CAMP.NOONE ? campType : camp;
        Vector2 halfSize = range * manager.gridSize;
        var rect = new Rect2(pos - new Vector2(0, (float)height) - halfSize, halfSize * 2);
        foreach (var character in manager.GetCharactersIntersectingRect(rect, line != -1, line))
        {
            if (character.die || character.isDestroy || (owner != CHARACTER_CAMP.NOONE && character.camp == owner)) continue;
            if (exclude != null && exclude.Contains(character)) continue;
            if (collisionFlags != -1 && (character.instance.maskFlags & collisionFlags) == 0) continue;
            if (putOnTheGround && (character.instance.maskFlags & (int)ZOMBIE_CHARACTER_MASK.GROND) == 0) continue;
            hit.Add(character);
        }
        foreach (var character in hit)
        {
            foreach (var ev in eventList)
                ev?.Execute(pos, character);
        }
        return hit;
    }

    /// <summary>
    /// A projectile's splash around pos, sparing the character it hit directly.
    /// </summary>
    public static void CreateProjectileExplodeSingleExclude(Vector2 pos, TowerDefenseProjectileConfig config, TowerDefenseCharacter exclude, CHARACTER_CAMP camp,
        bool explosionDamage, double damage, int damageFlags, int fireMethodFlags, int collisionFlags, ValriLioProjectileSource attribution, TowerDefenseCharacter fireCharacter) =>
        CreateProjectileExplode(pos, config, exclude, camp, explosionDamage, damage, damageFlags, fireMethodFlags, collisionFlags, attribution, fireCharacter);

    /// <summary>
    /// Hurts every character of another camp within config.rangeSize (half-extent in cells) of
    /// pos as a range hit. Explosion damage is the full damage; a plain splash deals the
    /// config's hit share of it.
    /// </summary>
    public static void CreateProjectileExplode(Vector2 pos, TowerDefenseProjectileConfig config, TowerDefenseCharacter exclude, CHARACTER_CAMP camp,
        bool explosionDamage, double damage, int damageFlags, int fireMethodFlags, int collisionFlags, ValriLioProjectileSource attribution, TowerDefenseCharacter fireCharacter)
    {
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager) || config == null) return;
        Vector2 halfSize = config.rangeSize * manager.gridSize;
        var info = new ProjectileHitInfo
        {
            damage = explosionDamage ? damage : damage * config.hitPesontage,
            damageFlags = damageFlags,
            fireMethodFlags = fireMethodFlags,
            position = pos,
            config = config,
            fireCharacter = fireCharacter,
            attribution = attribution,
            camp = camp,
            collisionFlags = collisionFlags,
            gridPos = manager.GetMapGridPos(pos),
        };
        foreach (var character in manager.GetCharactersIntersectingRect(new Rect2(pos - halfSize, halfSize * 2)))
        {
            if (character == exclude || character.die || character.isDestroy || character.camp == camp) continue;
            if (collisionFlags != -1 && (character.instance.maskFlags & collisionFlags) == 0) continue;
            character.ProjectileHurt(info, config, false, default, true);
        }
    }
}
