/*
 * Turns this plant into a mimic of other plants. Manually planted plants are collected as
 * candidates when the planting event fires, and the host or a single-player game turns one of them
 * into a transformation during BatchUpdate. The Explode animation runs first. When it completes, a
 * hologram copy (the projection) of the target's packet is spawned on this plant's cell. This
 * plant then becomes a hidden drone that follows the projection, and it destroys itself once the
 * projection is gone. The state is exported for saves and for the network, and `_revision` tells
 * clients when to replay the visuals.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantImitaterQX : TowerDefensePlant, INetworkSpawnStateReceiver
{
    internal const string CharacterName = "PlantImitaterQX";

    private static PackedScene _imitaterCloud;
    /// <summary>
    /// Loaded on first use and then shared by every instance through the static field.
    /// </summary>
    private static PackedScene IMITATER_CLOUD => _imitaterCloud ??= GD.Load<PackedScene>("uid://djvfnrjg7vtqn");

    private BattleEventBus _eventBus;
    /// <summary>
    /// The hologram copy that is bound now, with its destroy and tree-exit handlers attached; null
    /// when there is none.
    /// </summary>
    private TowerDefenseCharacter _projection;
    /// <summary>
    /// Used to find the projection again after a restore or network import: by node name in single
    /// player, or by sync id in multiplayer, where -1 means none.
    /// </summary>
    private string _projectionName = "";
    private int _projectionSyncId = -1;
    /// <summary>
    /// Save key of the packet chosen while the Explode animation plays; empty when no transform is
    /// pending.
    /// </summary>
    private string _pendingPacket = "";
    private bool _transformed;
    private bool _transforming;
    /// <summary>
    /// True only while RemoveProjection runs, so that the projection's own destroy callbacks do not
    /// mark the lifecycle dirty.
    /// </summary>
    private bool _changingProjection;
    /// <summary>
    /// Set after a restore or network import; BatchUpdate keeps trying to look the projection up
    /// and bind it until this is cleared.
    /// </summary>
    private bool _resolveProjection;
    /// <summary>
    /// Bumped when a transform starts, completes or is cancelled, and reported as the network
    /// special-state revision. Clients compare it to decide whether to replay the drone visuals and
    /// the smoke.
    /// </summary>
    private int _revision;
    private StateHandle _transformState;
    private StateHandle _transformedState;
    private bool _stateSignalsConnected;
    /// <summary>
    /// Set when the projection is destroyed or leaves the tree; UpdateProjectionFollow acts on it
    /// during the next batch update.
    /// </summary>
    private bool _projectionLifecycleDirty;
    /// <summary>
    /// Filled by the planting event and drained by ResolvePendingTransform, so the choice is
    /// deferred to the batch update.
    /// </summary>
    private readonly System.Collections.Generic.List<TowerDefenseCharacter> _pendingCandidates = [];

    public override void _Ready()
    {
        base._Ready();

        // Editor previews and characters that are not in a game never hook into battle events or
        // state signals.
        if (Engine.IsEditorHint() || editorPreviewMode || !inGame)
        {
            return;
        }

        ConnectPlantingEvent();
        OnDestroy += OwnerDestroyed;
        ConnectStateSignals();
        ApplyMimicDeviceState();
        HideOwnHealthBar();

        // `_transformed` can already be true here when imported state arrived before the node was
        // ready.
        if (_transformed)
        {
            ApplyDroneState();
        }
    }

    private void HideOwnHealthBar()
    {
        // Does nothing when the health component is missing or already released.
        if (showHealthComponent?.IsReleased ?? true)
        {
            return;
        }

        showHealthComponent.Visible = false;
        showHealthComponent.SetAlive(false);
    }

    /// <summary>
    /// Keeps the mimic itself out of play: it cannot be collected, its mask flags are cleared and
    /// it cannot be harmed.
    /// </summary>
    private void ApplyMimicDeviceState()
    {
        if (!GodotObject.IsInstanceValid(instance))
        {
            return;
        }

        instance.canBeCollection = false;
        instance.maskFlags = 0;
        instance.invincible = true;
    }

    public override void _EnterTree()
    {
        base._EnterTree();

        // _Ready does not run again after re-entering the tree, and _ExitTree unsubscribed, so the
        // subscriptions are restored here.
        if (IsNodeReady() && !Engine.IsEditorHint() && !editorPreviewMode && inGame)
        {
            ConnectPlantingEvent();
            ConnectStateSignals();
        }
    }

    private void ConnectPlantingEvent()
    {
        // Comparing against the current singleton keeps repeated calls from `_Ready` and
        // `_EnterTree` from subscribing twice to the same bus.
        if (_eventBus == BattleEventBus.Instance)
        {
            return;
        }

        _eventBus = BattleEventBus.Instance;
        if (GodotObject.IsInstanceValid(_eventBus))
        {
            _eventBus.OnPlantManuallyPlanted += PlantManuallyPlanted;
        }
    }

    private void ConnectStateSignals()
    {
        // The flag is set even when a state is missing, so a missing state is not looked up again
        // until the signals are disconnected.
        if (_stateSignalsConnected)
        {
            return;
        }

        _transformState = StateMachine?.GetStateById("plant.imitater_qx.transform");
        _transformedState = StateMachine?.GetStateById("plant.imitater_qx.transformed");
        if (_transformState?.IsValid ?? false)
        {
            _transformState.Entered += TransformEntered;
        }

        if (_transformedState?.IsValid ?? false)
        {
            _transformedState.Entered += TransformedEntered;
        }

        _stateSignalsConnected = true;
    }

    private void DisconnectStateSignals()
    {
        if (!_stateSignalsConnected)
        {
            return;
        }

        if (_transformState?.IsValid ?? false)
        {
            _transformState.Entered -= TransformEntered;
        }

        if (_transformedState?.IsValid ?? false)
        {
            _transformedState.Entered -= TransformedEntered;
        }

        _transformState = null;
        _transformedState = null;
        _stateSignalsConnected = false;
    }

    public override void _ExitTree()
    {
        if (GodotObject.IsInstanceValid(_eventBus))
        {
            _eventBus.OnPlantManuallyPlanted -= PlantManuallyPlanted;
        }

        _eventBus = null;
        // Candidates gathered before leaving the tree are dropped, not resolved later.
        _pendingCandidates.Clear();
        DisconnectStateSignals();
        base._ExitTree();
    }

    private void PlantManuallyPlanted(TowerDefenseCharacter character)
    {
        // Only the host, or a single-player game, picks targets; clients receive the result
        // through network state.
        if (isDestroy || die || IsProgressRestoreInFlight || (Global.IsMultiplayerMode && !MultiPlayerManager.IsHost))
        {
            return;
        }

        // Ignores non-plants and plants whose config name equals this plant's, so other mimics of
        // the same kind never trigger a transform.
        if (!GodotObject.IsInstanceValid(character) || character.config is not TowerDefensePlantConfig || character.config.name == config.name)
        {
            return;
        }

        // Hologram plants are skipped, which includes every projection spawned here, so
        // projections cannot trigger further transforms.
        if (GodotObject.IsInstanceValid(character.instance) && character.instance.hologram)
        {
            return;
        }

        _pendingCandidates.Add(character);
    }

    /// <summary>
    /// Picks the target from the collected candidates and either starts the transform animation or,
    /// when already transformed, swaps the projection at once.
    /// </summary>
    private void ResolvePendingTransform()
    {
        if (_pendingCandidates.Count == 0)
        {
            return;
        }

        TowerDefenseCharacter target = null;
        TowerDefensePacketConfig packetConfig;
        // Dead or freed candidates are skipped. The last same-camp candidate in the list wins; for
        // example, with [other-camp A, same-camp B, destroyed C] the target is B.
        foreach (var candidate in _pendingCandidates)
        {
            if (!GodotObject.IsInstanceValid(candidate) || candidate.isDestroy || candidate.die)
            {
                continue;
            }

            if (!candidate.IsInsideTree())
            {
                // Returning before Clear keeps the whole list, so a candidate that is not yet in
                // the tree is checked again on the next batch update.
                return;
            }

            if (!CheckDifferentCamp(candidate.camp))
            {
                target = candidate;
            }
        }

        _pendingCandidates.Clear();
        // A target standing on this plant's own cell, or one with no packet, causes no transform.
        if (target is null || target.gridPos == gridPos || !GodotObject.IsInstanceValid(target.packet))
        {
            return;
        }

        packetConfig = TowerDefenseManager.GetPacketConfig(target.packet.saveKey);
        // Once transformed there is no second animation; if the replacement fails, CancelTransform
        // does nothing and the old projection stays.
        if (_transformed)
        {
            ReplaceProjection(packetConfig);
            return;
        }

        if (CanTransformInto(packetConfig))
        {
            _pendingPacket = target.packet.saveKey;
            // While the animation is already running, only the pending packet is updated, so the
            // latest valid target is the one that gets spawned.
            if (_transforming)
            {
                return;
            }

            _transforming = true;
            _revision++;
            // When the state machine does not take the event, the animation is started directly so
            // that AnimeCompleted can still finish the transform.
            if (!SendStateEvent("ToTransform"))
            {
                sprite.SetAnimation("Explode", false, 0.2);
            }
        }
    }

    public override void IdleEntered()
    {
        base.IdleEntered();
        // Whenever idle is entered, the plant is sent back into its transformed or transforming
        // state, so idle does not persist mid-mimic.
        if (_transformed)
        {
            if (!SendStateEvent("ToTransformed"))
            {
                ApplyDroneState();
            }
        }
        else if (_transforming && !SendStateEvent("ToTransform"))
        {
            sprite.SetAnimation("Explode", false, 0.0);
        }
    }

    public void TransformEntered()
    {
        sprite.SetAnimation("Explode", false, 0.2);
    }

    public void TransformedEntered()
    {
        ApplyDroneState();
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);

        // Only the host or a single-player game creates the projection; clients get it through the
        // spawn message sent in ReplaceProjection.
        if (clip == "Explode" && _transforming && !isDestroy
            && (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost))
        {
            ReplaceProjection(TowerDefenseManager.GetPacketConfig(_pendingPacket));
        }
    }

    /// <summary>
    /// Spawns the hologram copy of the packet on this plant's cell and binds it, removing any
    /// earlier projection first.
    /// </summary>
    private void ReplaceProjection(TowerDefensePacketConfig packetConfig)
    {
        // Rechecked here because the cell or the packet may have changed since the transform
        // started.
        if (!CanTransformInto(packetConfig))
        {
            CancelTransform();
            return;
        }

        var logicalPosition = GetLogicalGlobalPosition();
        var projection = HasEconomyOwner
            ? packetConfig.Create(EconomyOwnerAccountId, logicalPosition, gridPos, groundHeight)
            : packetConfig.Create(logicalPosition, gridPos, groundHeight);
        if (!GodotObject.IsInstanceValid(projection))
        {
            CancelTransform();
            return;
        }

        // The old projection is removed before the flags change, so its destroy callbacks fall
        // under `_changingProjection`.
        RemoveProjection();

        var wasTransformed = _transformed;
        _transformed = true;
        _transforming = false;
        // The drone state is applied only on the first transform; later replacements keep the
        // existing drone state.
        if (!wasTransformed && !SendStateEvent("ToTransformed"))
        {
            ApplyDroneState();
        }

        projection.groundHeight = groundHeight;
        TowerDefenseManager.GetCharacterNode().AddChild(projection);
        projection.instance.hologram = true;
        projection.instance.canBeCollection = false;
        projection.skipDestroySet = true;
        projection.SetSpriteGroupShaderParameter("hologram", true);
        projection.SyncHologramHypnoses(instance.hypnoses);
        projection.WakeUp();
        // Binding after AddChild lets ApplyProjectionGridOccupancy read the map cell and packet of
        // a projection that is already in the tree.
        BindProjection(projection);
        _projectionName = projection.Name;

        if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
        {
            var control = TowerDefenseManager.CurrentControl;
            // The projection is registered under a new sync id and broadcast as a hologram that is
            // already awake, so clients spawn the same copy and can find it by
            // `_projectionSyncId`.
            _projectionSyncId = control.GetNextSyncId();
            control.RegisterSyncCharacter(_projectionSyncId, projection);
            MultiPlayerManager.Instance.SendSpawnCharacterAt(
                packetConfig.saveKey,
                gridPos.X,
                gridPos.Y,
                _projectionSyncId,
                1.0,
                1.0,
                instance.hypnoses,
                0.0,
                true,
                logicalPosition.X,
                logicalPosition.Y,
                relyOnCell: false,
                groundHeight: groundHeight,
                extraFlags: new Godot.Collections.Dictionary
                {
                    ["hologram"] = true,
                    ["wake_up"] = true,
                });
        }

        _pendingPacket = "";
        // The bumped revision makes clients run ApplyDroneState and CreateSmoke in
        // ImportNetworkSpecialState.
        _revision++;
        CreateSmoke();
    }

    private void CancelTransform()
    {
        // No-op outside a pending transform, so failed replacements on an already transformed
        // plant leave the state untouched.
        if (!_transforming)
        {
            return;
        }

        _transforming = false;
        _pendingPacket = "";
        _revision++;
        // If the state machine rejects ToIdle, IdleEntered is called directly; with both flags
        // false it only runs the base idle logic.
        if (!SendStateEvent("ToIdle"))
        {
            IdleEntered();
        }
    }

    /// <summary>
    /// Turns this plant into the hidden drone. It is marked as a hologram with no mask flags, its
    /// shadow and health bar are hidden, and its cell occupancy is released so the projection can
    /// occupy the cell.
    /// </summary>
    private void ApplyDroneState()
    {
        if (!GodotObject.IsInstanceValid(instance))
        {
            return;
        }

        instance.hologram = true;
        instance.canBeCollection = false;
        instance.maskFlags = 0;
        if (shadowComponent?.IsReleased == false)
        {
            shadowComponent.shadowDisabled = true;
            shadowComponent.SetShadowVisible(false);
        }

        HideOwnHealthBar();
        if (GodotObject.IsInstanceValid(cell))
        {
            cell.ReleaseHologramGridOccupancy(this);
        }

        // The hologram shader goes on the projection; the drone's own sprites have it turned off
        // and loop IdleTrans.
        SetSpriteGroupShaderParameter("hologram", false);
        sprite.SetAnimation("IdleTrans", true, 0.0);
    }

    private void CreateSmoke()
    {
        var particles = TowerDefenseManager.CreateEffectParticlesOnce(IMITATER_CLOUD, gridPos);
        particles.GlobalPosition = GetLogicalGlobalPosition();
        TowerDefenseManager.GetCharacterNode().AddChild(particles);
    }

    private void BindProjection(TowerDefenseCharacter projection)
    {
        // Unbinding first removes handlers and grid occupancy from any previous projection, so
        // only one projection is tracked.
        UnbindProjection();
        _projection = projection;
        _projection.OnDestroy += ProjectionDestroyed;
        _projection.TreeExiting += ProjectionExiting;
        _projectionLifecycleDirty = false;
        ApplyProjectionGridOccupancy(projection);
    }

    private void UnbindProjection()
    {
        if (GodotObject.IsInstanceValid(_projection))
        {
            _projection.OnDestroy -= ProjectionDestroyed;
            _projection.TreeExiting -= ProjectionExiting;
            ReleaseProjectionGridOccupancy(_projection);
        }

        _projection = null;
    }

    /// <summary>
    /// Places a plant projection into the cells of its footprint, so it takes up the grid like a
    /// normally planted plant.
    /// </summary>
    private void ApplyProjectionGridOccupancy(TowerDefenseCharacter projection)
    {
        if (!GodotObject.IsInstanceValid(projection) || !GodotObject.IsInstanceValid(projection.instance)
            || projection.config is not TowerDefensePlantConfig)
        {
            return;
        }

        var currentCell = TowerDefenseManager.GetMapCell(projection.gridPos);
        if (!GodotObject.IsInstanceValid(currentCell) || !GodotObject.IsInstanceValid(projection.packet))
        {
            return;
        }

        if (_transformed && GodotObject.IsInstanceValid(instance))
        {
            // The real mimic leaves the shared cell context while its visible proxy runs normal placement.
            instance.hologram = true;
            currentCell.ReleaseHologramGridOccupancy(this);
        }

        projection.hologramOccupiesGrid = true;
        // If the projection is already listed in its own cell, placement is skipped, which avoids
        // planting a second time after rebinding.
        if (currentCell.characterList.Contains(projection))
        {
            return;
        }

        foreach (var offset in TowerDefenseCellInstance.EnumerateFootprintOffsets(projection))
        {
            var occupiedCell = TowerDefenseManager.GetMapCell(projection.gridPos + offset);
            if (GodotObject.IsInstanceValid(occupiedCell) && !occupiedCell.characterList.Contains(projection))
            {
                // Each footprint offset is added to the projection's grid position, and a cell
                // that already lists the projection is skipped.
                occupiedCell.CharacterPlant(projection.packet, projection, true, false);
            }
        }
    }

    private void ReleaseProjectionGridOccupancy(TowerDefenseCharacter projection)
    {
        if (!GodotObject.IsInstanceValid(projection))
        {
            return;
        }

        projection.hologramOccupiesGrid = false;
        TowerDefenseCellInstance.ReleaseOccupiedCells(projection);
    }

    /// <summary>
    /// True only for a non-cover plant packet that the current cell accepts as a projection for
    /// this plant and the currently bound projection.
    /// </summary>
    private bool CanTransformInto(TowerDefensePacketConfig packetConfig)
    {
        if (!GodotObject.IsInstanceValid(packetConfig))
        {
            return false;
        }

        if (packetConfig.characterConfig is not TowerDefensePlantConfig
            || packetConfig._GetType() == TowerDefenseEnum.PACKET_TYPE.COVER)
        {
            return false;
        }

        var currentCell = TowerDefenseManager.GetMapCell(gridPos);
        if (!GodotObject.IsInstanceValid(currentCell))
        {
            return false;
        }

        if (packetConfig.GetHypnoses() == instance.hypnoses)
        {
            return currentCell.CanPlantProjection(packetConfig, this, _projection);
        }

        // When the packet's hypnoses differ from this plant's, a runtime copy carrying this
        // plant's hypnoses is checked, so the test matches the projection that would actually be
        // spawned. The copy is released by `using` and its override in `finally`.
        using var projectionConfig = packetConfig.CreateSpawnRuntimeCopy();
        if (!GodotObject.IsInstanceValid(projectionConfig))
        {
            return false;
        }

        var packetOverride = projectionConfig._override;
        try
        {
            projectionConfig.overrideHypnoses = instance.hypnoses;
            if (GodotObject.IsInstanceValid(packetOverride))
            {
                packetOverride.hypnoses = instance.hypnoses;
            }

            return currentCell.CanPlantProjection(projectionConfig, this, _projection);
        }
        finally
        {
            packetOverride?.Dispose();
        }
    }

    private void ProjectionDestroyed(TowerDefenseCharacter character)
    {
        ProjectionExiting();
    }

    /// <summary>
    /// Only marks the projection dirty; destroying the owner is deferred to UpdateProjectionFollow
    /// in the batch update. This is skipped while the projection is being replaced or the owner is
    /// itself going away.
    /// </summary>
    private void ProjectionExiting()
    {
        if (_changingProjection || isDestroy || !IsInsideTree())
        {
            return;
        }

        _projectionLifecycleDirty = true;
    }

    /// <summary>
    /// Skipped while a restore lookup is pending, so a projection that has not been bound yet is
    /// not treated as lost.
    /// </summary>
    private void UpdateProjectionFollow()
    {
        if (_changingProjection || _resolveProjection || !_transformed || isDestroy)
        {
            return;
        }

        var liveProjection = GodotObject.IsInstanceValid(_projection)
            && !_projection.isDestroy
            && _projection.IsInsideTree();
        if (!liveProjection)
        {
            // A missing projection with no destroy or exit signal is left alone, and the check
            // runs again on the next update.
            if (!_projectionLifecycleDirty)
            {
                return;
            }

            _projectionLifecycleDirty = false;
            UnbindProjection();
            if (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost)
            {
                // Clients only unbind; the owner's destruction reaches them from the host.
                Destroy(true);
            }
            return;
        }

        _projectionLifecycleDirty = false;
        FollowProjection();
    }

    /// <summary>
    /// Copies the projection's grid position and logical position onto this plant, writing each one
    /// only when it differs.
    /// </summary>
    private void FollowProjection()
    {
        if (!GodotObject.IsInstanceValid(instance))
        {
            return;
        }

        if (gridPos != _projection.gridPos)
        {
            gridPos = _projection.gridPos;
        }

        var projectionPosition = _projection.GetLogicalGlobalPosition();
        if (GetLogicalGlobalPosition() != projectionPosition)
        {
            SetLogicalGlobalPosition(projectionPosition);
        }
    }

    private void OwnerDestroyed(TowerDefenseCharacter character)
    {
        RemoveProjection();
    }

    private void RemoveProjection()
    {
        // Unbinding before the destroy keeps the projection's OnDestroy and TreeExiting from
        // reaching ProjectionExiting. The projection is hidden and destroyed without deathrattles.
        _changingProjection = true;
        var projection = _projection;
        UnbindProjection();
        if (GodotObject.IsInstanceValid(projection) && !projection.isDestroy)
        {
            projection.suppressDeathrattles = true;
            projection.skipDestroySet = true;
            projection.Visible = false;
            projection.componentManager.GetRuntime<DestroyComponent>().Destroy(true);
        }
        _changingProjection = false;
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);

        if (!isDestroy && !IsProgressRestoreInFlight)
        {
            UpdateProjectionFollow();
            // Checked again because UpdateProjectionFollow may have destroyed this plant.
            if (!isDestroy)
            {
                ResolvePendingTransform();
            }
        }

        if (!_resolveProjection || IsProgressRestoreInFlight || !inGame || isDestroy)
        {
            return;
        }

        TowerDefenseCharacter projection = null;
        // In multiplayer the projection is looked up by sync id; otherwise it is looked up by its
        // saved node name under the character node.
        if (Global.IsMultiplayerMode && _projectionSyncId >= 0)
        {
            TowerDefenseManager.CurrentControl._syncCharacters.TryGetValue(_projectionSyncId, out projection);
        }
        else if (!string.IsNullOrEmpty(_projectionName))
        {
            var characterNode = TowerDefenseManager.GetCharacterNode();
            projection = characterNode.GetNodeOrNull<TowerDefenseCharacter>(new NodePath(_projectionName));
        }

        if (GodotObject.IsInstanceValid(projection))
        {
            BindProjection(projection);
            _resolveProjection = false;
        }
        else if (!Global.IsMultiplayerMode || MultiPlayerManager.IsHost)
        {
            _resolveProjection = false;
            Destroy(true);
        }
    }

    public override void FinalizeProgressRestore()
    {
        base.FinalizeProgressRestore();
        HideOwnHealthBar();
        if (!_transformed)
        {
            return;
        }

        ApplyDroneState();
        // The projection is rebound later in BatchUpdate, after the restore is no longer in
        // flight.
        _resolveProjection = true;
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        if (GodotObject.IsInstanceValid(_projection))
        {
            // Keeps the projection's hypnoses in step with the owner's whenever they change.
            _projection.SyncHologramHypnoses(instance.hypnoses);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["transformed"] = _transformed,
            ["transforming"] = _transforming,
            ["pendingPacket"] = _pendingPacket,
            ["projectionName"] = GodotObject.IsInstanceValid(_projection)
                ? ((string)_projection.Name).ValidateNodeName() : _projectionName,
            ["projectionSyncId"] = _projectionSyncId,
            ["revision"] = _revision,
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to the untransformed defaults, with sync id -1 and revision 0.
        _transformed = data.GetValueOrDefault("transformed", false).AsBool();
        _transforming = data.GetValueOrDefault("transforming", false).AsBool();
        _pendingPacket = data.GetValueOrDefault("pendingPacket", "").AsString();
        _projectionName = data.GetValueOrDefault("projectionName", "").AsString();
        _projectionSyncId = data.GetValueOrDefault("projectionSyncId", -1).AsInt32();
        _revision = data.GetValueOrDefault("revision", 0).AsInt32();
    }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        // Network special state and spawn state use the same dictionary as the save.
        return ExportVariantSave();
    }

    public override Godot.Collections.Dictionary ExportNetworkSpawnState()
    {
        return ExportVariantSave();
    }

    public override int GetNetworkSpecialStateRevision()
    {
        return _revision;
    }

    public void ImportNetworkSpawnState(Godot.Collections.Dictionary data)
    {
        ImportVariantSave(data);
        ApplyMimicDeviceState();
        HideOwnHealthBar();
        // The projection is looked up only when the imported state says this plant is already
        // transformed.
        _resolveProjection = _transformed;
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        var oldRevision = _revision;
        var oldProjectionSyncId = _projectionSyncId;
        ImportVariantSave(data);
        if (!_transformed)
        {
            return;
        }

        // A new sync id means the host replaced the projection, so the old binding is dropped and
        // the new one is looked up by BatchUpdate.
        if (oldProjectionSyncId != _projectionSyncId)
        {
            UnbindProjection();
            _resolveProjection = true;
        }

        // For example, if the revision goes from 3 to 4 because a projection was created, the
        // client applies the drone state and plays the smoke once.
        if (oldRevision != _revision)
        {
            ApplyDroneState();
            CreateSmoke();
        }
    }
}
