using System.Linq;
using Godot;

/// <summary>
/// Holds the shovel the player has picked and digs the player-side character they press with it.
/// </summary>
public partial class ShovelPickControl : Node2D
{
    public ShovelConfig shovelPick;

    /// <summary>
    /// Picks shovel, or drops it again when it is the one already held.
    /// </summary>
    public void PickShovel(ShovelConfig shovel)
    {
        if (shovelPick == shovel)
        {
            ShovelRelease();
            return;
        }
        // One tool in hand at a time.
        TowerDefenseManager.Instance.GetPacketPickControl()?.PacketPickRelease();
        shovelPick = shovel;
    }

    public void ShovelRelease() => shovelPick = null;

    public override void _UnhandledInput(InputEvent @event)
    {
        if (shovelPick == null || @event is not InputEventMouseButton { Pressed: true }) return;
        if (!@event.IsActionPressed("Press"))
        {
            GetViewport().SetInputAsHandled();
            ShovelRelease();
            return;
        }
        Vector2I cell = TowerDefenseManager.Instance.GetMapGridPosFromMouse(GetGlobalMousePosition());
        // Added after the battle scene's nodes, this sees presses before the seed bank does: one
        // that digs nothing is left to a packet or a pickup.
        if (!Dig(shovelPick, cell)) return;
        GetViewport().SetInputAsHandled();
        ShovelRelease();
    }

    /// <summary>
    /// Digs the topmost character of the player's side in cell with shovel; false when there is
    /// none. A two-player client asks the host to dig there, and the host's dig reaches it.
    /// </summary>
    public bool Dig(ShovelConfig shovel, Vector2I cell)
    {
        // The cell lists its characters bottom to top: the shovel takes the topmost of the player's side.
        var character = TowerDefenseManager.GetMapCell(cell)?.GetCharacterList()
            .LastOrDefault(c => c.camp == TowerDefenseEnum.CHARACTER_CAMP.PLANT && !c.IsDie());
        if (character == null) return false;
        if (!TowerDefenseManager.HasGameplayAuthority)
            MultiPlayerManager.Instance.SendDigRequest(ResourceManager.Instance.SHOVELS.FirstOrDefault(pair => pair.Value == shovel).Key, cell);
        else
            foreach (var shovelEvent in shovel.events)
                shovelEvent.Execute(character);
        return true;
    }
}
