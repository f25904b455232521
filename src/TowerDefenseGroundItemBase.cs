using Godot;

/// <summary>
/// Anything that stands on the battle ground (characters, effects, drops, paths): it sits in one
/// grid cell and can be picked up.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseGroundItemBase : Node2D
{
    protected static readonly bool CachedEditorHint = Engine.IsEditorHint();

    /// <summary>(-1, -1) while the item is not on the grid.</summary>
    [Export] public Vector2I gridPos = new Vector2I(-1, -1);

    /// <summary>Picked up by the player (or a magnet): a plain ground item just leaves the field.</summary>
    public virtual void Collection()
    {
        QueueFree();
    }
}
