using System;
using Godot;

/// <summary>
/// A squash's leap: when an enemy comes within reach it jumps onto it in an arc and reports the
/// landing (OnLandingHandled); the character then runs eventList on what it landed on.
/// </summary>
public class SquashComponent : CharacterComponentRuntime
{
    private bool _jumping;
    private double _time;
    private Vector2 _from, _to;

    public event Action OnLandingHandled;

    private SquashComponentDefinition Definition => ComponentDefinition as SquashComponentDefinition;

    public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList => Definition?.eventList ?? new();

    /// <summary>Starts the jump when an enemy is within reach; false when none is.</summary>
    public bool TryStartContactJump()
    {
        var manager = TowerDefenseManager.Instance;
        var definition = Definition;
        if (_jumping || definition == null || !GodotObject.IsInstanceValid(manager))
            return false;
        Transform2D transform = GodotObject.IsInstanceValid(Owner.transformPoint) ? Owner.transformPoint.GlobalTransform : Owner.GlobalTransform;
        var target = manager.GetCharacterTargetNearestFromRect(Owner, (transform * definition.checkArea).Abs());
        if (target == null)
            return false;
        _from = Owner.GlobalPosition;
        _to = new Vector2(target.GetLogicalGlobalPosition().X, _from.Y);
        _time = 0;
        _jumping = true;
        return true;
    }

    protected override void OnPhysicsProcess(double delta)
    {
        var definition = Definition;
        if (!_jumping || definition == null)
            return;
        _time += delta;
        float k = (float)Math.Min(1.0, _time / definition.jumpTime);
        Owner.GlobalPosition = _from.Lerp(_to, k) + new Vector2(0, -4f * definition.jumpHeight * k * (1 - k));
        if (k < 1)
            return;
        _jumping = false;
        Owner.gridPos = TowerDefenseManager.Instance.GetMapGridPos(Owner.GlobalPosition);
        OnLandingHandled?.Invoke();
    }
}
