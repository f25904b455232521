using Godot;

/// <summary>
/// A map that fades in when it enters the tree.
/// </summary>
public partial class TowerDefenseMapRevealOnEnter : TowerDefenseMap
{
    [Export] public double revealDuration = 0.5;

    public override void _EnterTree()
    {
        if (Engine.IsEditorHint() || revealDuration <= 0) return;
        Modulate = new Color(Modulate, 0);
        CreateTween().TweenProperty(this, "modulate:a", 1.0, revealDuration);
    }
}
