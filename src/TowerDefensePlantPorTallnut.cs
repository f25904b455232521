using Godot;

/// <summary>
/// Portal tall-nut (group "PorTallnut"): a wall that is also a portal; what enters it on its line
/// comes out at another portal tall-nut of its camp.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefensePlantPorTallnut : TowerDefensePlant
{
    public override void _EnterTree()
    {
        base._EnterTree();
        AddToGroup("PorTallnut");
    }

    public bool TryGetExit(Rect2 hitRect, int line, out Rect2 exitRect, out Vector2 exitPosition)
    {
        exitRect = default;
        exitPosition = default;
        if (!inGame || isDestroy || IsDie() || gridPos.Y != line || !WorldHitRect.Intersects(hitRect))
            return false;
        foreach (var node in GetTree().GetNodesInGroup("PorTallnut"))
        {
            if (node is not TowerDefensePlantPorTallnut twin || twin == this || twin.camp != camp || !twin.inGame || twin.isDestroy || twin.IsDie())
                continue;
            exitRect = twin.WorldHitRect;
            exitPosition = twin.GetLogicalGlobalPosition();
            return true;
        }
        return false;
    }
}
