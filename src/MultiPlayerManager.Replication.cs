using System.Collections.Generic;
using System.Linq;
using Godot;

// The host keeps the clients' copies of its sync characters in step: their special state once
// and whenever its revision changes, their destruction, and a few times a second their place,
// hit points and state, and the mowers. The host's GameOver ends the clients' battles too.
public partial class MultiPlayerManager
{
    private const double CharacterStateInterval = 0.2;
    private double _characterStateTimer;
    // The special-state revision last sent per sync id; cleared, every state is sent again.
    private readonly Dictionary<int, int> _sentRevisions = new();

    public override void _PhysicsProcess(double delta)
    {
        var control = TowerDefenseManager.CurrentControl;
        if (!isHost || !Global.IsMultiplayerMode || !IsInstanceValid(control)) return;
        _characterStateTimer -= delta;
        var states = _characterStateTimer <= 0 ? new Godot.Collections.Dictionary() : null;
        if (states != null) _characterStateTimer = CharacterStateInterval;
        foreach (var (syncId, character) in control._syncCharacters.ToArray())
        {
            if (!IsInstanceValid(character) || character.isDestroy)
            {
                control._syncCharacters.Remove(syncId);
                control._syncSpawnMessages.Remove(syncId);
                _sentRevisions.Remove(syncId);
                Rpc(MethodName.RemoteDestroyCharacter, syncId);
                continue;
            }
            if (!character.IsInsideTree()) continue;
            int revision = character.GetNetworkSpecialStateRevision();
            if (!_sentRevisions.TryGetValue(syncId, out var sent) || sent != revision)
            {
                _sentRevisions[syncId] = revision;
                Rpc(MethodName.RemoteSpecialState, syncId, character.ExportNetworkSpecialState());
            }
            states?.Add(syncId, CaptureCharacterState(character));
        }
        if (states?.Count > 0) Rpc(MethodName.RemoteCharacterStates, states);
        // A dropped packet used or expired here goes on the clients too.
        foreach (var (syncId, packet) in control._syncPackets.ToArray())
        {
            if (IsInstanceValid(packet)) continue;
            control._syncPackets.Remove(syncId);
            Rpc(MethodName.RemotePacketGone, syncId);
        }
        // The mowers' runs (a wild mower's carts through portals and water) follow the host's too.
        if (states != null && TowerDefenseManager.Instance.GetMowerFeature() is { } mower) SendFeatureState("Mower", mower.SyncSerialize());
    }

    /// <summary>
    /// Sends the sync characters already on the field to a client whose battle has just become
    /// ready (the server takes one client), each with its first spawn message: its cell, place and
    /// hypnosis as they are now, its rise over. Their special state follows on the next frame.
    /// </summary>
    private void SendSyncCharacters(TowerDefenseControlNew control, long peer)
    {
        foreach (var (syncId, character) in control._syncCharacters.ToArray())
        {
            if (!IsInstanceValid(character) || character.isDestroy || !character.IsInsideTree()
                || !control._syncSpawnMessages.TryGetValue(syncId, out var message)) continue;
            var position = character.GetLogicalGlobalPosition();
            (message[1], message[2], message[7], message[9], message[10]) = (character.gridPos.X, character.gridPos.Y, 0d, position.X, position.Y);
            message[6] = message[6].AsBool() || character.instance.hypnoses;
            RpcId(peer, MethodName.RemoteSpawnCharacterAt, message);
        }
        _sentRevisions.Clear();
    }

    private static Godot.Collections.Array CaptureCharacterState(TowerDefenseCharacter character)
    {
        var armor = new Godot.Collections.Dictionary();
        foreach (var piece in character.instance.armorList)
            if (!piece.isRemove) armor[piece.ArmorName] = piece.hitPoints;
        return [character.GetLogicalGlobalPosition(), character.instance.hitpoints, armor, character.StateMachine?.CurrentState ?? ""];
    }

    private static TowerDefenseCharacter FindSyncCharacter(int syncId)
    {
        var control = TowerDefenseManager.CurrentControl;
        return IsInstanceValid(control) && control._syncCharacters.TryGetValue(syncId, out var character)
            && IsInstanceValid(character) && !character.isDestroy ? character : null;
    }

    /// <summary>
    /// The copies take the host's place, hit points and state. Lost armour and hit points go
    /// through the model, so damage points, armour loss and death show as on the host.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void RemoteCharacterStates(Godot.Collections.Dictionary states)
    {
        foreach (var (syncId, value) in states)
        {
            var character = FindSyncCharacter(syncId.AsInt32());
            if (character == null) continue;
            var state = value.AsGodotArray();
            var instance = character.instance;
            character.SetLogicalGlobalPosition(state[0].AsVector2());
            var armor = state[2].AsGodotDictionary();
            foreach (var piece in instance.armorList.ToArray())
            {
                if (piece.isRemove) continue;
                if (!armor.TryGetValue(piece.ArmorName, out var hitPoints)) instance.ArmorDelete(piece.ArmorName, true);
                else if (hitPoints.AsDouble() < piece.hitPoints)
                {
                    piece.hitPoints = hitPoints.AsDouble();
                    instance.ArmorDamaged(piece);
                }
            }
            double hitpoints = state[1].AsDouble(), old = instance.hitpoints;
            if (hitpoints < old) instance.SkipInvincibleDealHurt(old - hitpoints, false);
            else if (hitpoints > old)
            {
                instance.hitpoints = hitpoints;
                instance.RefreshAfterBodyHealing(old);
            }
            // The host's state is entered directly, as a restore does (StateMachine.ChangeState).
            var handle = character.StateMachine?.GetStateById(state[3].AsString());
            if (handle != null && handle != character.StateMachine.CurrentStateHandle && !character.die)
                character.StateMachine.ChangeState(handle);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteSpecialState(int syncId, Godot.Collections.Dictionary state)
    {
        FindSyncCharacter(syncId)?.ImportNetworkSpecialState(state);
    }

    /// <summary>The host's character died, was dug up or blown away: the copy goes too.</summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteDestroyCharacter(int syncId)
    {
        var control = TowerDefenseManager.CurrentControl;
        if (IsInstanceValid(control) && control._syncCharacters.Remove(syncId, out var character) && IsInstanceValid(character))
            character.Destroy();
    }

    public void SendGameOver(bool win)
    {
        if (isHost && Global.IsMultiplayerMode) Rpc(MethodName.RemoteGameOver, win);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemoteGameOver(bool win)
    {
        var control = TowerDefenseManager.CurrentControl;
        if (IsInstanceValid(control) && control.isGameRunning) control.GameOver(win);
    }
}
