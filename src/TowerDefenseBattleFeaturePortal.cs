using Godot;

/// <summary>
/// Level portals: the portal nodes of the battle (group "Portal") stand on cells rolled inside a
/// range, and move to new cells every changeTime seconds.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeaturePortal : TowerDefenseBattleFeature
{
    public string shape = "";
    /// <summary>Cells the portals may use: x1, y1, x2, y2.</summary>
    public Vector4I posRange;
    public double changeTime;
    private double _changeTimer;

    public void PortalCreate(string portalShape, Vector4I range, double portalChangeTime)
    {
        shape = portalShape;
        posRange = range;
        changeTime = portalChangeTime;
        _changeTimer = changeTime;
        PortalChangePos();
    }

    /// <summary>
    /// Puts each portal of the shape on its own random cell of the range, on different lines where possible.
    /// </summary>
    public void PortalChangePos()
    {
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        int lastLine = -1;
        foreach (Node node in control.GetTree().GetNodesInGroup("Portal"))
        {
            if (node is not TowerDefensePortal portal || (shape != "" && portal.shape != shape)) continue;
            int line = GD.RandRange(posRange.Y, posRange.W);
            if (line == lastLine && posRange.W > posRange.Y) line = line == posRange.W ? posRange.Y : line + 1;
            lastLine = line;
            portal.GlobalPosition = TowerDefenseManager.GetMapCellPlantPos(new Vector2I(GD.RandRange(posRange.X, posRange.Z), line));
        }
    }

    public override void Process(double delta)
    {
        if (changeTime <= 0) return;
        _changeTimer -= delta;
        if (_changeTimer > 0) return;
        _changeTimer = changeTime;
        PortalChangePos();
    }
}
