using Godot;

/// <summary>
/// Keeps its character's groundHeight on the ground under it: the height of the cell where it
/// stands, and in water (with handleWaterHeight) the depth it wades at.
/// </summary>
public class GroundHeightComponent : CharacterComponentRuntime
{
    // Off while the character holds its own height in water (a pogo bouncing on the surface).
    public bool handleWaterHeight = true;

    protected override void OnPhysicsProcess(double delta)
    {
        var manager = TowerDefenseManager.Instance;
        var cell = TowerDefenseManager.GetMapCell(Owner.gridPos);
        if (!GodotObject.IsInstanceValid(manager) || !GodotObject.IsInstanceValid(cell))
            return;
        if (cell.isWater)
        {
            if (handleWaterHeight)
                Owner.groundHeight = -((ComponentDefinition as GroundHeightComponentDefinition)?.waterDepth ?? 0);
            return;
        }
        float across = (Owner.GetLogicalGlobalPosition().X - manager.GetMapCellPos(Owner.gridPos).X) / manager.GetMapGridSize().X;
        Owner.groundHeight = cell.GetGroundHeight(Mathf.Clamp(across, 0f, 1f));
    }
}
