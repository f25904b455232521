using System;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// A bullet's state captured before its damage is applied, passed by `in` to
/// TowerDefenseCharacter.ProjectileHurt so the hurt no longer needs the shared event proxy.
/// </summary>
public struct ProjectileHitInfo
{
    public double damage;
    public int damageFlags;
    public bool useRuntimeOverrides;
    public int fireMethodFlags;
    public Vector2 position;
    public TowerDefenseEnum.CHARACTER_HEIGHT projectileHeight;
    public TowerDefenseProjectileConfig config;
    public TowerDefenseCharacter fireCharacter;
    public ValriLioProjectileSource attribution;
    public TowerDefenseEnum.CHARACTER_CAMP camp;
    public int collisionFlags;
    public Vector2I gridPos;
    // The target's hit transform cached before the hurt, since hit events may free the target.
    public bool hasTargetTransform;
    public float targetOriginX;
    public float targetScaleX;
    public double height;
    /// <summary> Asks BulletField to end the bullet after this hit, even with penetrations left. </summary>
    public Action onSourceDespawn;
}
