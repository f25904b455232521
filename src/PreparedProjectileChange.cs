/*
 * Holds an immutable copy of the values a bullet takes from a new projectile config: the
 * constructor stores the render, animation, atlas-version and behaviour-program values passed in,
 * then reads the collision, flag, penetration, tracking and rotation values from config itself.
 */
using Godot;

/// <summary>
/// What a bullet takes from a new config when it changes projectile in place, worked out once per
/// config and atlas version. An invalid preparation carries the reason in ErrorReason.
/// </summary>
public readonly struct PreparedProjectileChange
{
    public bool IsValid { get; }
    public string ErrorReason { get; }
    public BulletRenderMode RenderMode { get; }
    public int AnimationDefinitionId { get; }
    public Vector2 AnimationOffset { get; }
    public int AnimationFrameMax { get; }
    public double AnimationFrameRate { get; }
    public int AtlasCacheVersion { get; }
    public int BehaviorProgramId { get; }

    /// <summary>
    /// True only when config neither uses range nor lists any hit-target or hit-character event; a
    /// single event in either list makes it false.
    /// </summary>
    public bool CanReuseCollisionGeometry { get; }
    public int FireMethodFlags { get; }
    public int DamageFlags { get; }
    public int PenetrateNum { get; }
    public float RotateScale { get; }
    public bool RotateFollowVelocity { get; }
    public int TrackSearchInterval { get; }
    public float AnimationRotation { get; }

    public PreparedProjectileChange(bool isValid, string errorReason, BulletRenderMode renderMode,
        int animationDefinitionId, Vector2 animationOffset, int animationFrameMax, double animationFrameRate,
        int atlasCacheVersion, TowerDefenseProjectileConfig config, int behaviorProgramId)
    {
        IsValid = isValid;
        ErrorReason = errorReason;
        RenderMode = renderMode;
        AnimationDefinitionId = animationDefinitionId;
        AnimationOffset = animationOffset;
        AnimationFrameMax = animationFrameMax;
        AnimationFrameRate = animationFrameRate;
        AtlasCacheVersion = atlasCacheVersion;
        BehaviorProgramId = behaviorProgramId;
        // With a null config the values below keep their defaults (false, zero flags, zero
        // penetrations, zero rotate scale, tracking interval and rotation), whatever isValid says.
        if (config == null) return;
        // The same rule as BulletField.CanReuseCollisionGeometry on spawn.
        CanReuseCollisionGeometry = !config.useRange
            && config.hitTargetEventList.Count == 0
            && config.hitCharacterEventList.Count == 0;
        FireMethodFlags = config.fireMethodFlags;
        DamageFlags = config.damageFlags;
        PenetrateNum = config.penetrateNum;
        RotateScale = config.rotateScale;
        RotateFollowVelocity = config.rotateFollowVelocity;
        TrackSearchInterval = config.trackSearchInterval;
        // AnimationRotation comes from the config's spriteRotation, not from the animation values
        // passed to the constructor.
        AnimationRotation = config.spriteRotation;
    }
}
