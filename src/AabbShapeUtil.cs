using Godot;

public static class AabbShapeUtil
{
    /// <summary>
    /// The world box around the area's enabled CollisionShape2D children; a point at the area's
    /// position when it has none.
    /// </summary>
    public static Rect2 ComputeAreaWorldRect(Node2D area)
    {
        Rect2? result = null;
        foreach (Node child in area.GetChildren())
        {
            if (child is not CollisionShape2D { Disabled: false, Shape: not null } shape) continue;
            Rect2 rect = shape.GlobalTransform * shape.Shape.GetRect();
            result = result?.Merge(rect) ?? rect;
        }
        return result ?? new Rect2(area.GlobalPosition, Vector2.Zero);
    }

    /// <summary>
    /// Touching counts, so a zero-size box on or inside the other still intersects; negative sizes
    /// are normalised first.
    /// </summary>
    public static bool Intersects(Rect2 a, Rect2 b) => a.Abs().Intersects(b.Abs(), true);
}
