using Godot;
using Godot.Collections;

/// <summary>
/// The ground of one map cell.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseCellConfig : Resource
{
    [Export] public Vector2I pos;
    [Export] public Array<TowerDefenseEnum.PLANTGRIDTYPE> gridType = new() { TowerDefenseEnum.PLANTGRIDTYPE.SOIL };
    [Export] public TowerDefenseCharacterConfig.ElementFlags ElementFlags;
    // Ground height across the cell, sampled from 0 (left) to 1 (right).
    [Export] public CurveTexture groundHeightCurve;
}
