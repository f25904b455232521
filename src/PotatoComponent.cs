using Godot;

/// <summary>
/// A buried mine: it rises after readyTime and, once risen, sets off its character's explosion
/// when an enemy steps on it.
/// </summary>
public class PotatoComponent : CharacterComponentRuntime
{
    public float readyTime = 15f;
    public bool rise;
    private double _time;

    protected override void OnBound()
    {
        if (ComponentDefinition is PotatoComponentDefinition definition)
            readyTime = definition.readyTime;
        Owner.idleAnimeClip = "Ready";
    }

    /// <summary>Rises now, whatever time is left.</summary>
    public void ReadyRise()
    {
        if (rise)
            return;
        rise = true;
        Owner.idleAnimeClip = "Idle";
        if (GodotObject.IsInstanceValid(Owner.sprite))
        {
            Owner.sprite.SetAnimation("Rise", false);
            Owner.sprite.AddAnimation("Idle");
        }
    }

    protected override void OnPhysicsProcess(double delta)
    {
        if (Owner.IsDie() || !TowerDefenseManager.HasGameplayAuthority)
            return;
        if (!rise)
        {
            _time += delta;
            if (_time >= readyTime)
                ReadyRise();
            return;
        }
        var manager = TowerDefenseManager.Instance;
        if (GodotObject.IsInstanceValid(manager) && manager.GetCharacterHasTargetFromRect(Owner, Owner.WorldHitRect, true))
            Owner.componentManager.GetRuntime<ExplodeComponent>()?.Explode();
    }
}
