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
        GetViewport().SetInputAsHandled();
        if (!@event.IsActionPressed("Press"))
        {
            ShovelRelease();
            return;
        }
        Vector2I cell = TowerDefenseManager.Instance.GetMapGridPosFromMouse(GetGlobalMousePosition());
        // The cell lists its characters bottom to top: the shovel takes the topmost of the player's side.
        var character = TowerDefenseManager.GetMapCell(cell)?.GetCharacterList()
            .LastOrDefault(c => c.camp == TowerDefenseEnum.CHARACTER_CAMP.PLANT && !c.IsDie());
        if (character == null) return;
        foreach (var shovelEvent in shovelPick.events)
            shovelEvent.Execute(character);
        ShovelRelease();
    }
}
