using System;
using Godot;

/// <summary>
/// Reports a press on its character's cell (OnPressed). An aiming character then takes the next
/// press anywhere on the field as its aim (OnFinishPressed). Positions are in world space.
/// </summary>
public class MousePressComponent : CharacterComponentRuntime
{
    private bool _aiming;

    public event Action<Vector2> OnPressed;
    public event Action<Vector2> OnFinishPressed;

    internal override bool WantsInput => true;

    internal override void ProcessInput(InputEvent inputEvent)
    {
        if (!Alive)
        {
            _aiming = false;
            return;
        }
        var manager = TowerDefenseManager.Instance;
        if (inputEvent == null || !inputEvent.IsActionPressed("Press") || !GodotObject.IsInstanceValid(manager)
            || !manager.IsGameRunning() || Owner.IsDie())
            return;
        Vector2 position = Owner.GetGlobalMousePosition();
        if (_aiming)
        {
            _aiming = false;
            OnFinishPressed?.Invoke(position);
            return;
        }
        if (manager.GetMapGridPos(position) != Owner.gridPos)
            return;
        _aiming = (ComponentDefinition as MousePressComponentDefinition)?.aim ?? false;
        OnPressed?.Invoke(position);
    }
}
