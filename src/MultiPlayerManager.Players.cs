using Godot;

/// <summary>
/// The client's player acts through the host: it asks the host to plant, dig and collect sun,
/// for its own sun account there, and shows that account's balance. The host also sends its sun
/// drops and marks their collection on the client.
/// </summary>
public partial class MultiPlayerManager
{
    /// <summary>
    /// On the host, inside a client's call: that client's sun account, registered on first use.
    /// </summary>
    public EconomyAccountId SenderSunAccount() =>
        TowerDefenseManager.Instance is { } manager &&
        manager.TryResolveTrustedPeerSunAccount(Multiplayer.GetRemoteSenderId().ToString(), out var account) ? account : default;

    /// <summary>
    /// cells: the placements' grid positions as x, y pairs. The card's override goes along, and a
    /// dropped packet is named by its sync id (0 for a seed bank card).
    /// </summary>
    public void SendPlantRequest(TowerDefenseInGamePacketShow card, int[] cells, long cost)
    {
        RpcId(1, MethodName.RemotePlantRequest, card.config.saveKey, card.config._override?.Export() ?? new Godot.Collections.Dictionary(),
            card.GetMeta("packet_sync_id", 0).AsInt32(), cells, cost);
    }

    /// <summary>
    /// The host plants the client's packet as its own picker does, for the client's account,
    /// when that account can pay cost, and answers whether it planted. A dropped packet is planted
    /// from the host's copy, while it is still there, and goes with it.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemotePlantRequest(string saveKey, Godot.Collections.Dictionary packetOverride, int packetSyncId, int[] cells, long cost)
    {
        var manager = TowerDefenseManager.Instance;
        var picker = manager?.GetPacketPickControl();
        var dropped = packetSyncId != 0 ? FindSyncPacket(packetSyncId) : null;
        var config = packetSyncId == 0 ? PacketConfigWithOverride(saveKey, packetOverride) : dropped?.config;
        var account = SenderSunAccount();
        var placements = new System.Collections.Generic.List<TowerDefenseInGamePacketShow.ColumnPlacement>();
        for (int i = 0; i + 1 < cells.Length; i += 2)
            placements.Add(new(new Vector2I(cells[i], cells[i + 1]), null, "cell"));
        bool planted = isHost && IsInstanceValid(picker) && IsInstanceValid(config) &&
            (cost <= 0 || manager.CanAffordSun(account, cost)) && picker.PlacePacket(config, account, placements, out _);
        // Answered before the spend, so the balance the spend sends reaches the client after its
        // card has paid locally.
        RpcId(Multiplayer.GetRemoteSenderId(), MethodName.RemotePlantAnswer, planted);
        if (!planted) return;
        manager.TrySpendSun(account, cost);
        if (dropped != null) FreePacket(dropped);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemotePlantAnswer(bool planted)
    {
        TowerDefenseManager.Instance?.GetPacketPickControl()?.HostAnswered(planted);
    }

    public void SendDigRequest(string shovelName, Vector2I cell)
    {
        RpcId(1, MethodName.RemoteDigRequest, shovelName ?? "", cell.X, cell.Y);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteDigRequest(string shovelName, int gridX, int gridY)
    {
        var shovels = TowerDefenseManager.CurrentControl?.GetFeature<TowerDefenseBattleFeatureShovel>("Shovel")?.shovelPickControl;
        if (isHost && IsInstanceValid(shovels) && ResourceManager.Instance.SHOVELS.TryGetValue(shovelName, out var shovel) && shovel is ShovelConfig config)
            shovels.Dig(config, new Vector2I(gridX, gridY));
    }

    public void SendSunCollect(int syncId)
    {
        RpcId(1, MethodName.RemoteSunCollect, syncId);
    }

    /// <summary>The host collects its drop for the client that asked.</summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSunCollect(int syncId)
    {
        var sun = isHost ? TowerDefenseManager.Instance?.GetSunFeature()?.GetDrop(syncId) : null;
        var account = SenderSunAccount();
        if (sun != null && account.IsValid) sun.CollectFor(account);
    }

    /// <summary>The host's drop was collected or expired.</summary>
    public void SendSunGone(int syncId, bool collected)
    {
        if (isHost) Rpc(MethodName.RemoteSunGone, syncId, collected);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSunGone(int syncId, bool collected)
    {
        TowerDefenseManager.Instance?.GetSunFeature()?.GetDrop(syncId)?.MarkGone(collected);
    }

    public void SendSunDrop(int syncId, ObjectManagerConfig.OBJECT poolKey, EconomyAccountId accountId, SunDropOwnershipPolicy policy,
        long sunNum, TowerDefenseEnum.SUN_MOVING_METHOD movingMethod, Vector2 pos, double height, Vector2 velocity, double gravity,
        double moveStopTime, Godot.Collections.Dictionary dropState)
    {
        Rpc(MethodName.RemoteSunDrop, syncId, (int)poolKey, accountId.ToString(), (int)policy, sunNum, (int)movingMethod,
            pos, height, velocity, gravity, moveStopTime, dropState);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSunDrop(int syncId, int poolKey, string accountId, int policy, long sunNum, int movingMethod,
        Vector2 pos, double height, Vector2 velocity, double gravity, double moveStopTime, Godot.Collections.Dictionary dropState)
    {
        TowerDefenseManager.Instance?.CreateSunDropCopy(syncId, (ObjectManagerConfig.OBJECT)poolKey, FromSender(accountId),
            (SunDropOwnershipPolicy)policy, sunNum, (TowerDefenseEnum.SUN_MOVING_METHOD)movingMethod, pos, height, velocity, gravity,
            moveStopTime, dropState);
    }

    /// <summary>The host sends a client's account balance to that client whenever it changes.</summary>
    public void SendSunBalance(EconomyAccountId accountId, long balance)
    {
        if (isHost && accountId.TryGetPeerId(out long peer)) RpcId(peer, MethodName.RemoteSunBalance, balance);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSunBalance(long balance)
    {
        TowerDefenseManager.Instance?.SetSun(EconomyAccountId.Local, balance);
    }
}
