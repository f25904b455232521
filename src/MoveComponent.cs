using Godot;

/// <summary>
/// Moves its parent Node2D with a velocity under gravity until it has fallen to floorY.
/// </summary>
public partial class MoveComponent : Node
{
    public Vector2 velocity;
    public double gravity;
    /// <summary>World Y where the parent stops falling.</summary>
    public float floorY = float.PositiveInfinity;

    public override void _PhysicsProcess(double delta)
    {
        if (GetParent() is not Node2D parent || (velocity == Vector2.Zero && gravity == 0)) return;
        velocity.Y += (float)(gravity * delta);
        parent.GlobalPosition += velocity * (float)delta;
        if (velocity.Y <= 0 || parent.GlobalPosition.Y < floorY) return;
        parent.GlobalPosition = new Vector2(parent.GlobalPosition.X, floorY);
        velocity = Vector2.Zero;
        gravity = 0;
    }
}
