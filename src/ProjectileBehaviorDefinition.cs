using Godot;

/// <summary>
/// Data definition attached to a projectile resource. It intentionally has no
/// flags or per-frame virtual methods; BulletField owns the mutable kernels.
/// </summary>
[GlobalClass]
public partial class ProjectileBehaviorDefinition : BehaviorDefinitionBase
{
    public ProjectileBehaviorDefinition() => BehaviorTypeId = new StringName("projectile");

    /// <summary>
    /// Null means this definition adds no per-bullet kernel.
    /// </summary>
    public virtual ProjectileBehaviorKernel? CreateBulletFieldKernel(int capacity) => null;

    /// <summary> Converts a legacy unknown-element Array to a Godot-typed Array. </summary>
    public static Godot.Collections.Array<ProjectileBehaviorDefinition> ReadLegacyArray(Variant value)
    {
        Godot.Collections.Array<ProjectileBehaviorDefinition> result = new();
        // Any non-array value, nil included, yields an empty array rather than an error.
        if (value.VariantType != Variant.Type.Array) return result;
        // Elements that are not ProjectileBehaviorDefinition objects are dropped silently.
        foreach (Variant item in value.AsGodotArray())
            if (item.VariantType == Variant.Type.Object && item.AsGodotObject() is ProjectileBehaviorDefinition behavior)
                result.Add(behavior);
        return result;
    }
}
