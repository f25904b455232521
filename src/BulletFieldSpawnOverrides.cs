using Godot;

/// <summary>
/// Per-shot values that replace what a spawn would take from the projectile data. A null member
/// keeps the data's own value.
/// </summary>
public sealed class BulletFieldSpawnOverrides
{
    public int? gridYOverride;
    public bool? checkAllOverride;
    public bool? checkHeightOverride;
    public float? fireLengthOverride;
    public int? fireMethodFlagsOverride;
    public bool? flipXOverride;
    public float? initialRotationOverride;
    public Vector2? catapultStartPositionOverride;
    public Vector2? catapultTargetPositionOverride;
    /// <summary>Visual-only shot: no damage, events or gameplay effects.</summary>
    public bool suppressGameplay;
}
