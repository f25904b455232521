using System.Collections.Generic;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Holds the packet the player has picked and plants it on the cell they click.
/// </summary>
public partial class PacketPickControl : Node2D
{
    public TowerDefenseInGamePacketShow packetPick;
    private ulong _interactionFrame = ulong.MaxValue;

    /// <summary>True when a click this frame already picked, planted or dropped a packet.</summary>
    public bool HasPacketInteractionThisFrame => _interactionFrame == Engine.GetProcessFrames();

    private void MarkInteraction() => _interactionFrame = Engine.GetProcessFrames();

    /// <summary>
    /// Picks packet, or drops it again when it is the one already held.
    /// </summary>
    public void PickPacket(TowerDefenseInGamePacketShow packet)
    {
        MarkInteraction();
        if (packetPick == packet)
        {
            PacketPickRelease();
            return;
        }
        if (!IsInstanceValid(packet) || !packet.IsAvailable) return;
        PacketPickRelease();
        packetPick = packet;
        packet.select = true;
        ValriLioCards.Notify(packet, "selected");
    }

    /// <summary>Drops the held packet without using it.</summary>
    public void PacketPickRelease()
    {
        if (IsInstanceValid(packetPick))
        {
            packetPick.select = false;
            ValriLioCards.Notify(packetPick, "released");
        }
        packetPick = null;
    }

    /// <summary>The held packet has been planted: it is used and let go.</summary>
    public void Release()
    {
        if (IsInstanceValid(packetPick)) packetPick.Used();
        packetPick = null;
    }

    public List<TowerDefenseInGamePacketShow.ColumnPlacement> CollectColumnPlacements(int column)
    {
        var manager = TowerDefenseManager.Instance;
        var placements = new List<TowerDefenseInGamePacketShow.ColumnPlacement>();
        for (int line = 1; line <= manager.gridNum.Y; line++)
        {
            if (manager.GetMapLineUse(line)) placements.Add(new(new Vector2I(column, line), null, "column"));
        }
        return placements;
    }

    /// <summary>
    /// Plants the held packet on every placement; false when nothing is held or nothing to place.
    /// </summary>
    public bool ProcessColumnPlacements(List<TowerDefenseInGamePacketShow.ColumnPlacement> placements)
    {
        if (!IsInstanceValid(packetPick) || placements == null || placements.Count == 0) return false;
        MarkInteraction();
        var hooks = ValriLioRuntimeSession.Current?.Hooks;
        foreach (var placement in placements)
            if (hooks?.Run(ValriLioHookPoints.PlantPlacement, new ValriLioPlantPlacementRequest { Packet = packetPick.config, Target = placement.Host, Cell = placement.GridPos }, _ => true) != false
                && packetPick.config.Plant(placement.GridPos) is { } planted)
                BattleEventBus.Instance?.EmitPlantManuallyPlanted(planted);
        return true;
    }

    public ValriLioCardUseResult TryUseModCard(TowerDefenseInGamePacketShow card, Vector2I cell)
    {
        if (!IsInstanceValid(card) || !card.CanUseFromMod() || !TowerDefenseManager.Instance.CheckMapGridPosIn(cell))
            return ValriLioCardUseResult.Rejected;
        PickPacket(card);
        ProcessColumnPlacements([new(cell, null, "mod")]);
        Release();
        return new ValriLioCardUseResult(true);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!IsInstanceValid(packetPick) || @event is not InputEventMouseButton { Pressed: true } click) return;
        GetViewport().SetInputAsHandled();
        if (click.ButtonIndex != MouseButton.Left)
        {
            PacketPickRelease();
            return;
        }
        var manager = TowerDefenseManager.Instance;
        Vector2I cell = manager.GetMapGridPosFromMouse(GetGlobalMousePosition());
        if (!manager.CheckMapGridPosIn(cell)) return;
        var map = TowerDefenseManager.GetMapFeature();
        List<TowerDefenseInGamePacketShow.ColumnPlacement> placements = IsInstanceValid(map) && map.isPlantColumn
            ? CollectColumnPlacements(cell.X)
            : [new(cell, null, "cell")];
        if (ProcessColumnPlacements(placements)) Release();
    }
}
