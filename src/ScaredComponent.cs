/*
 * Drives a scaredy plant through a loop of four states: idle, hiding, hidden and coming back out.
 * Each physics tick adds the time spent in the current state and checks one transition for it.
 * Enter restarts that timer, switches the state, turns the owner's fire on only in idle, and plays
 * the state's clip.
 */
using Godot;

/// <summary>
/// A scaredy plant hides while an enemy is close: scared.idle, scared.down (hiding),
/// scared.scared_idle (hidden, its fire stopped) and scared.up (coming back out).
/// </summary>
public class ScaredComponent : CharacterComponentRuntime
{
    private double _stateTime;

    private ScaredComponentDefinition Definition => ComponentDefinition as ScaredComponentDefinition;

    protected override void OnBound()
    {
        StateMachine = new StateMachine();
        foreach (var id in new[] { "scared.idle", "scared.down", "scared.scared_idle", "scared.up" })
            StateMachine.AddState(id);
        StateMachine.Start("scared.idle");
    }

    private void Enter(string id, string clip, bool loop)
    {
        _stateTime = 0;
        StateMachine.ChangeState(StateMachine.GetStateById(id));
        var fire = Owner.componentManager.GetRuntime<FireComponent>();
        if (fire != null)
            fire.Alive = id == "scared.idle";
        if (clip != null && GodotObject.IsInstanceValid(Owner.sprite))
            Owner.sprite.SetAnimation(clip, loop);
    }

    private bool EnemyNear()
    {
        var manager = TowerDefenseManager.Instance;
        var definition = Definition;
        if (!GodotObject.IsInstanceValid(manager) || definition == null)
            return false;
        // With scaredRadius 1, half is 1.5 cells, so the rect spans the 3×3 cells centred on the
        // plant.
        Vector2 half = manager.GetMapGridSize() * (definition.scaredRadius + 0.5f);
        return manager.GetCharacterHasTargetFromRect(Owner, new Rect2(Owner.GetLogicalGlobalPosition() - half, half * 2));
    }

    protected override void OnPhysicsProcess(double delta)
    {
        var definition = Definition;
        // A dead owner stays in whatever state it was in.
        if (definition == null || Owner.IsDie())
            return;
        _stateTime += delta;
        switch (StateMachine.CurrentState)
        {
            case "scared.idle" when EnemyNear():
                Enter("scared.down", "Scared", false);
                break;
            // Hiding and coming back out wait a fixed time from the definition, while idle and
            // hidden wait on the enemy check.
            case "scared.down" when _stateTime >= definition.downTime:
                Enter("scared.scared_idle", "ScaredIdle", true);
                break;
            case "scared.scared_idle" when !EnemyNear():
                Enter("scared.up", "Grow", false);
                break;
            case "scared.up" when _stateTime >= definition.upTime:
                Enter("scared.idle", Owner.idleAnimeClip, true);
                break;
        }
    }
}
