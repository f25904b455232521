using Godot;

/// <summary>
/// Moves every mower of the battle once per physics frame.
/// </summary>
public partial class TowerDefenseMowerManager : Node
{
    public override void _PhysicsProcess(double delta)
    {
        var manager = TowerDefenseManager.Instance;
        if (!IsInstanceValid(manager)) return;
        foreach (Variant mower in manager.GetMower())
        {
            if (mower.AsGodotObject() is TowerDefenseMower m && IsInstanceValid(m)) m.BatchUpdate(delta);
        }
    }
}
