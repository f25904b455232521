using Godot;

/// <summary>
/// A level portal (group "Portal", placed by TowerDefenseBattleFeaturePortal): what enters it on
/// its line comes out at its twin, the other portal of the same shape.
/// </summary>
[GlobalClass]
public partial class TowerDefensePortal : Node2D
{
    [Export] public string shape = "";
    // The mouth, local to the portal.
    [Export] public Rect2 area = new(-20, -80, 40, 80);

    public Rect2 WorldArea => (GlobalTransform * area).Abs();

    public override void _EnterTree() => AddToGroup("Portal");

    public bool TryGetExit(Rect2 hitRect, int line, out Rect2 exitRect, out Vector2 exitPosition)
    {
        exitRect = default;
        exitPosition = default;
        var manager = TowerDefenseManager.Instance;
        if (manager == null || manager.GetMapGridPos(GlobalPosition).Y != line || !WorldArea.Intersects(hitRect))
            return false;
        foreach (var node in GetTree().GetNodesInGroup("Portal"))
        {
            if (node is not TowerDefensePortal twin || twin == this || twin.shape != shape)
                continue;
            exitRect = twin.WorldArea;
            exitPosition = twin.GlobalPosition;
            return true;
        }
        return false;
    }
}
