using Godot;

/// <summary>
/// Tells whether its character stands in water (inWater) from the cell under it, and marks a
/// character that has just come out of the water (outFromWater) until it has climbed out.
/// </summary>
public class WaterInteractionComponent : CharacterComponentRuntime
{
    public bool outFromWater;

    protected override void OnPhysicsProcess(double delta)
    {
        var cell = TowerDefenseManager.GetMapCell(Owner.gridPos);
        bool water = GodotObject.IsInstanceValid(cell) && cell.isWater;
        if (water == Owner.inWater)
            return;
        Owner.inWater = water;
        if (!water)
            outFromWater = true;
    }
}
