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
    // A two-player client's cards sent to the host to plant, in the order the host answers.
    private readonly Queue<TowerDefenseInGamePacketShow> _requests = new();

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
        // One tool in hand at a time.
        TowerDefenseManager.CurrentControl?.GetFeature<TowerDefenseBattleFeatureShovel>("Shovel")?.shovelPickControl.ShovelRelease();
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

    /// <summary>The host answered the client's oldest plant request: its card is used only when the host planted.</summary>
    public void HostAnswered(bool planted)
    {
        if (!_requests.TryDequeue(out var card) || !planted || !IsInstanceValid(card)) return;
        if (card == packetPick) Release();
        else card.Used();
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
    /// Plants the held packet on every placement its cell allows: onto a plant that takes it as a
    /// stack, over the plants a cover packet covers, or on a free cell of its ground. False when
    /// nothing was planted or stacked.
    /// </summary>
    public bool ProcessColumnPlacements(List<TowerDefenseInGamePacketShow.ColumnPlacement> placements) =>
        ProcessColumnPlacements(placements, out _);

    private bool ProcessColumnPlacements(List<TowerDefenseInGamePacketShow.ColumnPlacement> placements, out TowerDefenseCharacter lastPlanted)
    {
        lastPlanted = null;
        if (!IsInstanceValid(packetPick) || placements == null || placements.Count == 0) return false;
        MarkInteraction();
        if (TowerDefenseManager.HasGameplayAuthority) return PlacePacket(packetPick.config, packetPick.CostAccountId, placements, out lastPlanted);
        // A two-player client asks the host to plant; the card is used when the host answers it planted (HostAnswered).
        var cells = new int[placements.Count * 2];
        for (int i = 0; i < placements.Count; i++) (cells[2 * i], cells[2 * i + 1]) = (placements[i].GridPos.X, placements[i].GridPos.Y);
        _requests.Enqueue(packetPick);
        MultiPlayerManager.Instance.SendPlantRequest(packetPick, cells, packetPick.useCost ? packetPick.Cost : 0);
        PacketPickRelease();
        return false;
    }

    /// <summary>
    /// Plants config as ProcessColumnPlacements describes, on the gameplay authority, with account as
    /// the plants' economy owner. The host publishes each plant to the client.
    /// </summary>
    public bool PlacePacket(TowerDefensePacketConfig config, EconomyAccountId account,
        List<TowerDefenseInGamePacketShow.ColumnPlacement> placements, out TowerDefenseCharacter lastPlanted)
    {
        lastPlanted = null;
        var hooks = ValriLioRuntimeSession.Current?.Hooks;
        bool cover = config._GetType() == TowerDefenseEnum.PACKET_TYPE.COVER;
        bool used = false;
        foreach (var placement in placements)
        {
            if (hooks?.Run(ValriLioHookPoints.PlantPlacement, new ValriLioPlantPlacementRequest { Packet = config, Target = placement.Host, Cell = placement.GridPos }, _ => true) == false)
                continue;
            var cell = TowerDefenseManager.GetMapCell(placement.GridPos);
            var host = placement.Host as IPlantStackHost ?? PlantStack.FindHost(cell, config);
            if (host is TowerDefensePlant stackHost && host.CanStackPlant(config))
            {
                used |= stackHost.TryStackPlant(config);
                continue;
            }
            if (config.characterConfig is TowerDefensePlantConfig && !(IsInstanceValid(cell) && cell.CanPacketPlant(config, cover, false, false)))
                continue;
            var covered = cover && IsInstanceValid(cell) ? cell.GetCharacterListSave(true).FindAll(IsCoverable) : [];
            if (config.Plant(account, placement.GridPos, true, true) is not { } planted)
                continue;
            used = true;
            lastPlanted = planted;
            TowerDefenseManager.PublishSpawnedCharacter(config.saveKey, planted);
            foreach (var old in covered)
            {
                (planted as TowerDefensePlant)?.Cover(old);
                if (!planted.isDestroy) old.Destroy();
            }
            BattleEventBus.Instance?.EmitPlantManuallyPlanted(planted);
            (planted as TowerDefensePlantPowerShroom)?.TransformOnPlacement();
        }
        return used;
    }

    // The plants a cover packet replaces: those that take the cell (not the pots and pads under them).
    private static bool IsCoverable(TowerDefenseCharacter character) =>
        character is TowerDefensePlant && character.config != null && character.config.plantGridOverrideType == TowerDefenseEnum.PLANTGRIDTYPE.NOONE;

    public ValriLioCardUseResult TryUseModCard(TowerDefenseInGamePacketShow card, Vector2I cell)
    {
        if (!IsInstanceValid(card) || !card.CanUseFromMod() || !TowerDefenseManager.Instance.CheckMapGridPosIn(cell))
            return ValriLioCardUseResult.Rejected;
        PickPacket(card);
        if (!ProcessColumnPlacements([new(cell, null, "mod")], out var planted))
        {
            PacketPickRelease();
            return ValriLioCardUseResult.Rejected;
        }
        Release();
        return new ValriLioCardUseResult(true, IsInstanceValid(planted) ? planted.GetHandle() : default);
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
