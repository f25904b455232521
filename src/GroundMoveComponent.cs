using Godot;

/// <summary>
/// Walks its character along the ground at speed, forward as its body faces (the art faces left,
/// as a zombie's does). The facing is read once and again after a flip (RefreshDirectionCache).
/// </summary>
public class GroundMoveComponent : CharacterComponentRuntime
{
    public double speed;
    private float _direction = -1f;

    protected override void OnBound()
    {
        if (ComponentDefinition is GroundMoveComponentDefinition definition)
            speed = definition.speed;
        RefreshDirectionCache();
    }

    public void RefreshDirectionCache() => _direction = -FireComponent.GetProjectileFacing(Owner);

    protected override void OnPhysicsProcess(double delta)
    {
        if (Owner.IsDie() || Owner.IsSleep())
            return;
        Owner.Position += new Vector2((float)(_direction * speed * delta), 0);
    }
}
