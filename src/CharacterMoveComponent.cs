using Godot;

/// <summary>
/// Moves its character by a velocity, pulled down by gravity (delta comes scaled by the
/// character's time scale).
/// </summary>
public class CharacterMoveComponent : CharacterComponentRuntime
{
    public Vector2 velocity;
    public double gravity;
    public double moveScale = 1.0;

    protected override void OnBound()
    {
        if (ComponentDefinition is not CharacterMoveComponentDefinition definition)
            return;
        velocity = definition.velocity;
        gravity = definition.gravity;
        moveScale = definition.moveScale;
    }

    protected override void OnPhysicsProcess(double delta)
    {
        double step = delta * moveScale;
        velocity.Y += (float)(gravity * step);
        Owner.Position += velocity * (float)step;
    }
}
