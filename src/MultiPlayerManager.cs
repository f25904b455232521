using System.Linq;
using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Two-player battles over Godot's high-level multiplayer API (ENet). The host runs the
/// gameplay and sends what it spawns; each Send* has its Remote* receiver on the clients.
/// The host address is the project setting network/multiplayer/address (default 127.0.0.1).
/// The switches --multiplayer-host and --multiplayer-join (CommandManager) start a session.
/// </summary>
public partial class MultiPlayerManager : Node
{
    public static MultiPlayerManager Instance { get; private set; }
    public static bool IsHost => Instance != null && Instance.isHost;

    private const string AddressSetting = "network/multiplayer/address";
    private const string PortSetting = "network/multiplayer/port";
    private const int DefaultPort = 24680;

    public bool isHost;
    /// <summary>
    /// This peer's multiplayer id as text; "1" on the host.
    /// </summary>
    public string peerId = "";

    public override void _EnterTree()
    {
        Instance = this;
        Multiplayer.ConnectedToServer += () => peerId = Multiplayer.GetUniqueId().ToString();
        Multiplayer.ServerDisconnected += Stop;
        Multiplayer.ConnectionFailed += Stop;
        // A client that joins while the host is in a battle enters that battle's level.
        Multiplayer.PeerConnected += peer => SendLevel(peer);
    }

    public override void _Ready()
    {
        var error = CommandManager.Instance.multiplayerHost ? StartHost() : CommandManager.Instance.multiplayerJoin ? StartClient() : Error.Ok;
        if (error != Error.Ok) GD.PushError($"[Multiplayer] cannot start the session: {error}");
    }

    private static int Port => ProjectSettings.GetSetting(PortSetting, DefaultPort).AsInt32();

    public Error StartHost()
    {
        var peer = new ENetMultiplayerPeer();
        var error = peer.CreateServer(Port, 1);
        if (error != Error.Ok) return error;
        Multiplayer.MultiplayerPeer = peer;
        isHost = true;
        peerId = Multiplayer.GetUniqueId().ToString();
        Global.Instance.isMultiplayerMode = true;
        return Error.Ok;
    }

    public Error StartClient()
    {
        var peer = new ENetMultiplayerPeer();
        var error = peer.CreateClient(ProjectSettings.GetSetting(AddressSetting, "127.0.0.1").AsString(), Port);
        if (error != Error.Ok) return error;
        Multiplayer.MultiplayerPeer = peer;
        isHost = false;
        Global.Instance.isMultiplayerMode = true;
        return Error.Ok;
    }

    public void Stop()
    {
        Multiplayer.MultiplayerPeer = new OfflineMultiplayerPeer();
        isHost = false;
        peerId = "";
        Global.Instance.isMultiplayerMode = false;
    }

    /// <summary>
    /// Called when this peer's battle is ready: the host sends its level to the client, and a
    /// client asks the host for the features' state.
    /// </summary>
    public void BattleReady()
    {
        if (!Global.IsMultiplayerMode) return;
        _sentRevisions.Clear();
        if (isHost) SendLevel();
        else RpcId(1, MethodName.RemoteClientBattleReady);
    }

    /// <summary>
    /// Sends the host's current level (its resource path, or the mod level identity) to every
    /// client, or to the given peer only.
    /// </summary>
    public void SendLevel(long peer = 0)
    {
        var control = TowerDefenseManager.CurrentControl;
        var source = TowerDefenseManager.Instance?.currentLevelConfig;
        if (!isHost || !IsInstanceValid(control) || !IsInstanceValid(source)) return;
        var global = Global.Instance;
        var mod = control.ModLevelIdentity;
        Variant[] level = [source.ResourcePath, global.enterLevelMode, global.currentLevelChoose, global.currentChapterId, global.currentLevelId,
            mod?.OwnerModId ?? "", mod?.CatalogKey ?? "", mod?.LevelSaveKey ?? "", mod?.Difficulty ?? ""];
        if (peer == 0) Rpc(MethodName.RemoteEnterLevel, level);
        else RpcId(peer, MethodName.RemoteEnterLevel, level);
    }

    /// <summary>
    /// The client enters the host's level the way a level choice does, in the client's role.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteEnterLevel(string levelPath, string enterLevelMode, string levelChoose, int chapterId, int levelId,
        string ownerModId, string catalogKey, string levelSaveKey, string difficulty)
    {
        var identity = new ValriLioLevelIdentity(ownerModId, catalogKey, levelSaveKey, difficulty);
        TowerDefenseLevelBaseConfig config = null;
        string diagnostic = "";
        if (enterLevelMode != "ModLevel") config = GD.Load<TowerDefenseLevelBaseConfig>(levelPath);
        else if (ValriLioContentCatalog.TryResolve(identity, out config, out diagnostic)) ValriLioLevelSession.Select(identity);
        if (!IsInstanceValid(config))
        {
            GD.PushError($"[Multiplayer] the host's level is not available here: {(diagnostic.Length > 0 ? diagnostic : levelPath)}");
            return;
        }
        if (enterLevelMode != "ModLevel") ValriLioLevelSession.Clear();
        TowerDefenseManager.Instance.currentLevelConfig = config;
        var global = Global.Instance;
        global.enterLevelMode = enterLevelMode;
        global.currentLevelChoose = levelChoose;
        global.currentChapterId = chapterId;
        global.currentLevelId = levelId;
        // A restart on the host moves a client that may still be paused under its restart dialog.
        CloseRestartDialogs();
        GetTree().Paused = false;
        GetTree().ChangeSceneToFile(SandboxSession.BattleScenePath);
    }

    /// <summary>
    /// The host restarts the battle, which moves the client into the new one (BattleReady); a
    /// client asks the host to.
    /// </summary>
    public void RestartBattle()
    {
        if (!isHost)
        {
            RpcId(1, MethodName.RemoteRestartBattle);
            return;
        }
        CloseRestartDialogs();
        SceneManager.Instance.ReloadScene(restart: true);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteRestartBattle()
    {
        if (isHost && IsInstanceValid(TowerDefenseManager.CurrentControl)) RestartBattle();
    }

    private static void CloseRestartDialogs()
    {
        foreach (var dialog in DialogManager.Instance.GetChildren().OfType<DialogBoxReStart>()) dialog.CloseDialog();
    }

    /// <summary>
    /// The host answers a client whose battle is ready with each feature's SyncSerialize.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteClientBattleReady()
    {
        var control = TowerDefenseManager.CurrentControl;
        if (!isHost || !IsInstanceValid(control)) return;
        var states = new Godot.Collections.Dictionary();
        foreach (var pair in control.featureDictionary)
            states[pair.Key] = pair.Value.SyncSerialize();
        RpcId(Multiplayer.GetRemoteSenderId(), MethodName.RemoteFeatureStates, states);
        SendSyncCharacters(control, Multiplayer.GetRemoteSenderId());
    }

    public void SendFeatureState(string name, Godot.Collections.Dictionary state)
    {
        Rpc(MethodName.RemoteFeatureStates, new Godot.Collections.Dictionary { [name] = state });
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteFeatureStates(Godot.Collections.Dictionary states)
    {
        var control = TowerDefenseManager.CurrentControl;
        if (!IsInstanceValid(control)) return;
        foreach (var pair in control.featureDictionary)
            if (states.ContainsKey(pair.Key)) pair.Value.SyncDeserialize(states[pair.Key].AsGodotDictionary());
    }

    /// <summary>
    /// Account ids are relative to a peer: the sender's Local is the sender's peer account here,
    /// and this peer's own account is Local.
    /// </summary>
    private EconomyAccountId FromSender(string value)
    {
        var id = new EconomyAccountId(value);
        if (id.IsLocal)
            return EconomyAccountId.TryFromPeerId(Multiplayer.GetRemoteSenderId().ToString(), out var sender) ? sender : default;
        return EconomyAccountId.TryFromPeerId(peerId, out var own) && id == own ? EconomyAccountId.Local : id;
    }

    /// <summary>
    /// useCreate: the host created it at (posX, posY); otherwise it was planted in its cell.
    /// relyOnCell: a created plant takes its cell like a planted one (a hologram copy does not).
    /// extraFlags: "hologram" and "wake_up" set on the copy. size is not sent: every caller
    /// passes "", and no character reads a size on spawn.
    /// </summary>
    public void SendSpawnCharacterAt(string packetName, int gridX, int gridY, int syncId, double hitpointScale, double scaleX,
        bool hypnoses, double riseDuration, bool useCreate = false, double posX = 0, double posY = 0, bool walkAfterSpawn = false,
        double groundHeight = 0, string size = "", Godot.Collections.Dictionary spawnState = null, string economyOwnerAccountId = "",
        bool relyOnCell = true, Godot.Collections.Dictionary extraFlags = null)
    {
        Variant[] message = [packetName, gridX, gridY, syncId, hitpointScale, scaleX, hypnoses, riseDuration,
            useCreate, posX, posY, walkAfterSpawn, groundHeight, spawnState ?? new Godot.Collections.Dictionary(), economyOwnerAccountId,
            relyOnCell, extraFlags ?? new Godot.Collections.Dictionary()];
        if (IsInstanceValid(TowerDefenseManager.CurrentControl)) TowerDefenseManager.CurrentControl._syncSpawnMessages[syncId] = message;
        Rpc(MethodName.RemoteSpawnCharacterAt, message);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSpawnCharacterAt(string packetName, int gridX, int gridY, int syncId, double hitpointScale, double scaleX,
        bool hypnoses, double riseDuration, bool useCreate, double posX, double posY, bool walkAfterSpawn,
        double groundHeight, Godot.Collections.Dictionary spawnState, string economyOwnerAccountId,
        bool relyOnCell, Godot.Collections.Dictionary extraFlags)
    {
        var control = TowerDefenseManager.CurrentControl;
        var parent = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(control) || !IsInstanceValid(parent)) return;
        // A character sent again to a client that joined late is made once.
        if (control._syncCharacters.TryGetValue(syncId, out var known) && IsInstanceValid(known)) return;
        var grid = new Vector2I(gridX, gridY);
        var owner = FromSender(economyOwnerAccountId);
        var config = TowerDefenseManager.GetPacketConfig(packetName);
        TowerDefenseCharacter character;
        if (!useCreate)
        {
            character = config?.Plant(grid, true, false, owner);
        }
        else if (config == null)
        {
            // Not a packet: a character the host made by name.
            character = TowerDefenseCharacter.CreateCharacter(packetName, new Vector2((float)posX, (float)posY), grid, groundHeight);
        }
        else
        {
            character = config.Create(parent.ToLocal(new Vector2((float)posX, (float)posY)), grid, groundHeight, owner);
            if (!IsInstanceValid(character)) return;
            var cell = TowerDefenseManager.GetMapCell(grid);
            if (relyOnCell && character is TowerDefensePlant && IsInstanceValid(cell))
            {
                character.cell = cell;
                cell.AddCharacter(character);
            }
            parent.AddChild(character);
        }
        if (!IsInstanceValid(character)) return;
        character.IsRemoteNetworkReplica = true;
        character.syncId = syncId;
        character.EconomyOwnerAccountId = owner;
        control.RegisterSyncCharacter(syncId, character);
        float scaleY = (float)spawnState.GetValueOrDefault("spawn_scale_y", scaleX).AsDouble();
        character.SetHitpointAndScale(hitpointScale, new Vector2((float)scaleX, scaleY));
        if (hypnoses) character.Hypnoses();
        if (spawnState.ContainsKey("spawn_sleep") && IsInstanceValid(character.instance))
        {
            character.instance.sleep = spawnState["spawn_sleep"].AsBool();
            character.instance.wakeUp = spawnState["spawn_wake_up"].AsBool();
            character.invisible = spawnState["spawn_invisible"].AsBool();
        }
        if (extraFlags.GetValueOrDefault("hologram", false).AsBool())
        {
            character.instance.hologram = true;
            character.SetSpriteGroupShaderParameter("hologram", true);
            character.SyncHologramHypnoses(hypnoses);
        }
        if (extraFlags.GetValueOrDefault("wake_up", false).AsBool()) character.WakeUp();
        if (character is INetworkSpawnStateReceiver receiver) receiver.ImportNetworkSpawnState(spawnState);
        if (riseDuration > 0) character.Rise(riseDuration, 0, true, true, 150, true);
        if (walkAfterSpawn || spawnState.GetValueOrDefault("walk_ready_after_spawn", false).AsBool()) (character as TowerDefenseZombie)?.WalkReady();
    }

    public void SendPacketSpawn(int syncId, string saveKey, float x, float y, double aliveTime, bool isFall, bool useCost,
        float velocityX, float velocityY, int zIndex, float height, TowerDefensePacketConfig packetConfig, EconomyAccountId sunAccountId)
    {
        Rpc(MethodName.RemotePacketSpawn, syncId, saveKey, x, y, aliveTime, isFall, useCost, velocityX, velocityY, zIndex, height,
            packetConfig._override?.Export() ?? new Godot.Collections.Dictionary(), sunAccountId.ToString());
    }

    /// <summary>
    /// Builds the client's copy of a dropped packet the way the host's SpawnPacket does, with the
    /// host's motion instead of a random one.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemotePacketSpawn(int syncId, string saveKey, float x, float y, double aliveTime, bool isFall, bool useCost,
        float velocityX, float velocityY, int zIndex, float height, Godot.Collections.Dictionary packetOverride, string sunAccountId)
    {
        var manager = TowerDefenseManager.Instance;
        var control = TowerDefenseManager.CurrentControl;
        var config = PacketConfigWithOverride(saveKey, packetOverride);
        if (!IsInstanceValid(control) || !IsInstanceValid(config)) return;
        var packet = TowerDefenseManager.CreatePacketShowWithConfig();
        var account = FromSender(sunAccountId);
        if (account.IsValid && !packet.TryBindSunAccount(account))
        {
            packet.QueueFree();
            return;
        }
        packet.GlobalPosition = new Vector2(x, y);
        control.AddDroppedPacket(packet);
        packet.Init(config);
        packet.onlyDraw = false;
        packet.showCost = useCost;
        packet.useCost = useCost;
        packet.plantOnce = true;
        packet.StartInit();
        packet.alive = true;
        packet.aliveTime = aliveTime;
        packet.ZIndex = zIndex;
        if (useCost) packet.start = true;
        if (isFall)
        {
            packet.CreateTween().TweenProperty(packet, "global_position:y", height, (height - y) / 25);
        }
        else
        {
            packet.height = 1;
            packet.moveComponent.gravity = 980;
            packet.moveComponent.velocity = new Vector2(velocityX, velocityY);
        }
        var picker = manager.GetPacketPickControl();
        if (picker != null) packet.OnPressed += picker.PickPacket;
        packet.SetMeta("packet_sync_id", syncId);
        control.RegisterSyncPacket(syncId, packet);
    }

    /// <summary>The packet saveKey with a sent override (an empty one leaves it without).</summary>
    private static TowerDefensePacketConfig PacketConfigWithOverride(string saveKey, Godot.Collections.Dictionary packetOverride)
    {
        var config = TowerDefenseManager.GetPacketConfig(saveKey);
        if (!IsInstanceValid(config) || packetOverride.Count == 0) return config;
        config._override = new TowerDefensePacketOverride();
        config._override.Init(packetOverride);
        return config;
    }

    private static TowerDefenseInGamePacketShow FindSyncPacket(int syncId)
    {
        var control = TowerDefenseManager.CurrentControl;
        return IsInstanceValid(control) && control._syncPackets.TryGetValue(syncId, out var packet)
            && IsInstanceValid(packet) && !packet.IsQueuedForDeletion() ? packet : null;
    }

    /// <summary>A dropped packet used on the other side goes here too.</summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemotePacketGone(int syncId)
    {
        if (FindSyncPacket(syncId) is { } packet) FreePacket(packet);
    }

    private static void FreePacket(TowerDefenseInGamePacketShow packet)
    {
        ValriLioCards.Unbind(packet);
        packet.QueueFree();
    }

    public void SendProjectileEffectSpawn(ProjectileEffectSpawnDto effect)
    {
        Rpc(MethodName.RemoteProjectileEffectSpawn, effect.effect_id, (long)effect.random_seed);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteProjectileEffectSpawn(string effectId, long randomSeed)
    {
        TowerDefenseManager.Instance?.GetMapCurrentMap()?.ReplayMapEffect(effectId, (ulong)randomSeed);
    }

    public void SendConveyorSpawn(string saveKey, string conveyorType)
    {
        Rpc(MethodName.RemoteConveyorSpawn, saveKey, conveyorType);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteConveyorSpawn(string saveKey, string conveyorType)
    {
        var conveyor = TowerDefenseManager.Instance?.GetConveyorBeltFeature();
        var config = TowerDefenseManager.GetPacketConfig(saveKey);
        // Only a belt of the same kind as the host's takes the packet.
        if (IsInstanceValid(conveyor) && IsInstanceValid(config) && (conveyor.config?.type ?? "Default") == conveyorType)
            conveyor.SpawnPacket(config);
    }

    public void SendSpawnFallingObject(ObjectManagerConfig.OBJECT objectId, float x, float y, float velocityX, float velocityY,
        double gravity, double height, int gridX, int gridY)
    {
        Rpc(MethodName.RemoteSpawnFallingObject, (int)objectId, x, y, velocityX, velocityY, gravity, height, gridX, gridY);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSpawnFallingObject(int objectId, float x, float y, float velocityX, float velocityY,
        double gravity, double height, int gridX, int gridY)
    {
        var item = TowerDefenseManager.Instance?.FallingObjectItemCreate((ObjectManagerConfig.OBJECT)objectId,
            new Vector2(x, y), height, new Vector2(velocityX, velocityY), gravity);
        if (IsInstanceValid(item)) item.gridPos = new Vector2I(gridX, gridY);
    }
}
