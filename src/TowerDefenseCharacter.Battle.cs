using Godot;

// Members of the base character that buffs, character events and ground objects call: status
// visuals on the head slot, logical transforms, the ground under a point and craters.
public partial class TowerDefenseCharacter
{
    // The sprite slot over the head where status bubbles ride (set in the character's scene).
    [Export] public AdobeAnimateSlot headSlot;

    /// <summary>
    /// Mounts a status visual in slot (or on the body sprite without one) at the given global
    /// transform, so it follows the body from then on.
    /// </summary>
    public void AttachAnimatedStatusVisual(AdobeAnimateSprite visual, AdobeAnimateSlot slot, Transform2D globalTransform)
    {
        if (!IsInstanceValid(visual))
            return;
        Node2D parent = IsInstanceValid(slot) ? slot : IsInstanceValid(sprite) ? sprite : this;
        visual.GetParent()?.RemoveChild(visual);
        parent.AddChild(visual);
        visual.GlobalTransform = globalTransform;
    }

    public void DetachAnimatedStatusVisual(AdobeAnimateSprite visual)
    {
        if (IsInstanceValid(visual))
            visual.GetParent()?.RemoveChild(visual);
    }

    // The global transform of a part of the character (transformPoint, a slot), or of the character itself.
    public Transform2D GetLogicalGlobalTransform(Node2D part) => IsInstanceValid(part) ? part.GlobalTransform : GlobalTransform;

    /// <summary>The ground height of the cell under this character's column at world height y.</summary>
    public double GetGroundHeight(double y)
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null)
            return groundHeight;
        var cell = TowerDefenseManager.GetMapCell(manager.GetMapGridPos(new Vector2(GlobalPosition.X, (float)y)));
        return IsInstanceValid(cell) ? cell.GetGroundHeight() : groundHeight;
    }

    /// <summary>
    /// Leaves a crater (the character named craterName) in this character's cell; publish also
    /// announces it to the network peers.
    /// </summary>
    public TowerDefenseCharacter CraterCreate(bool publish, string craterName)
    {
        var cell = TowerDefenseManager.GetMapCell(gridPos);
        var crater = CreateCharacter(craterName, TowerDefenseManager.GetMapCellPlantPos(gridPos), gridPos,
            IsInstanceValid(cell) ? cell.GetGroundHeight() : groundHeight, this);
        if (!IsInstanceValid(crater))
            return null;
        if (IsInstanceValid(cell))
        {
            crater.cell = cell;
            cell.AddCharacter(crater);
        }
        if (publish)
            TowerDefenseManager.PublishSpawnedCharacter(craterName, crater, true);
        return crater;
    }
}
