/*
 * Attaches a spikeball to an enemy ground zombie, keeps it positioned above and to the left of
 * that zombie every update, and deals damage once per accumulated second while the game runs.
 * Carry checks the target and then calls AttachCarryCharacter, which sets the zombie's
 * hasSpikeball flag and binds a callback that detaches and removes the item if the host goes away.
 * Every peer repositions the item, but only the gameplay authority applies damage. Network state
 * names the carrier by sync id, which may arrive before that zombie exists, so the id is held as
 * pending and retried each update until it resolves. Saves store the carrier by node name instead.
 */
using Godot;

[Tool]
public partial class TowerDefenseItemSpikeballM : TowerDefenseItem, INetworkSpawnStateReceiver, ITowerDefenseSpikeballCarrier
{
    /// <summary>
    /// True in single player or on the host; clients only mirror position and never apply damage.
    /// </summary>
    private static bool HasGameplayAuthority => !Global.IsMultiplayerMode || MultiPlayerManager.IsHost;

    [Export] public double attack = 20;

    [Export] public float carryOffsetX = 6f;

    [Export] public float carryHeightRatio = 0.35f;

    private TowerDefenseZombie carryCharacter;

    /// <summary>
    /// Sync id of a carrier that network state named but that is not yet in the control's
    /// _syncCharacters; -1 means nothing is pending.
    /// </summary>
    private int _pendingCarrierSyncId = -1;

    /// <summary>
    /// Seconds accumulated toward the next damage tick; it is saved so a reload keeps the tick
    /// phase.
    /// </summary>
    private double _tickTime;

    public TowerDefenseZombie Carrier => carryCharacter;

    public override void _Ready()
    {
        base._Ready();

        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }

        if (!IsInstanceValid(carryCharacter))
        {
            ResolvePendingCarrier();
        }
    }

    public override void _ExitTree()
    {
        // Clears the zombie's hasSpikeball flag so another spikeball can be attached to it later.
        DetachCarryCharacter(true);
        base._ExitTree();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);

        if (Engine.IsEditorHint() || editorPreviewMode)
        {
            return;
        }

        if (!IsInstanceValid(TowerDefenseManager.CurrentControl)
            || !TowerDefenseManager.CurrentControl.isGameRunning)
        {
            return;
        }

        if (!inGame || die || nearDie)
        {
            return;
        }

        // Retries any pending network carrier, since the zombie may spawn after this item's state
        // arrived.
        ResolvePendingCarrier();

        if (IsInstanceValid(carryCharacter))
        {
            // A dying carrier takes the spikeball down with it.
            if (carryCharacter.nearDie || carryCharacter.die)
            {
                Destroy(true);
                return;
            }

            UpdateCarryPresentation();

            if (HasGameplayAuthority)
            {
                ProcessTickDamage(delta);
            }
        }
    }

    public TowerDefenseCharacter Carry(TowerDefenseZombie character)
    {
        // Cleared even when the attach is rejected below.
        targetZombie = null;

        // Rejects invalid, immune, dying or deleted targets; a null return tells the caller that
        // nothing was carried.
        if (!IsInstanceValid(character) || character.IsEffectImmune || character.die || character.nearDie || character.isDestroy || character.IsQueuedForDeletion())
        {
            return null;
        }

        if (character is TowerDefenseZombie zombie)
        {
            if (zombie.isRise || zombie.hasSpikeball)
            {
                return null;
            }

            // Requires the GROND mask bit; a maskFlags value without that bit ANDs to 0 and is
            // rejected.
            if ((zombie.instance.maskFlags & (int)TowerDefenseEnum.ZOMBIE_CHARACTER_MASK.GROND) == 0)
            {
                return null;
            }

            if (zombie.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS)
            {
                return null;
            }

            if (zombie.camp == camp)
            {
                return null;
            }

            if (!zombie.targetRegistrationComponent.canCarry)
            {
                return null;
            }
        }

        AttachCarryCharacter(character);
        return carryCharacter;
    }

    private void AttachCarryCharacter(TowerDefenseZombie character)
    {
        if (!IsInstanceValid(character))
        {
            return;
        }

        // Switching hosts releases the previous one first, so it does not keep a stale
        // hasSpikeball flag.
        if (IsInstanceValid(carryCharacter) && carryCharacter != character)
        {
            DetachCarryCharacter(true);
        }

        carryCharacter = character;
        // CarryCharacterUnavailable runs when the host becomes unavailable.
        BindAttachmentHost(carryCharacter, CarryCharacterUnavailable);
        carryCharacter.hasSpikeball = true;
        // Visibility is copied once, at attach time only.
        invisible = character.invisible;
        UpdateCarryPresentation();
    }

    private void UpdateCarryPresentation()
    {
        if (!IsInstanceValid(carryCharacter))
        {
            return;
        }

        if (IsInstanceValid(carryCharacter.transformPoint) && IsInstanceValid(transformPoint))
        {
            transformPoint.Scale = carryCharacter.transformPoint.Scale;
        }

        // ulong.MaxValue means no dispatch frame is current, so the engine's physics frame count
        // is used; the position is read and written for the same frame.
        var physicsFrame = TowerDefenseProcessModeDispatch.CurrentPhysicsFrame;
        if (physicsFrame == ulong.MaxValue)
        {
            physicsFrame = Engine.GetPhysicsFrames();
        }

        groundHeight = carryCharacter.groundHeight;
        z = 10;

        var targetScaleX = IsInstanceValid(carryCharacter.transformPoint) ? Mathf.Abs(carryCharacter.transformPoint.Scale.X) : 1f;
        var carryPosition = carryCharacter.GetGlobalPositionForPhysicsFrame(physicsFrame);
        // The offset scales with the carrier's absolute X scale, e.g. carryOffsetX 6 at scale -1.5
        // moves the item 9 units left whichever way the carrier faces.
        carryPosition.X -= carryOffsetX * targetScaleX;
        carryPosition.Y -= SpikeballCarryLayout.GetCarryHeight(carryCharacter, carryHeightRatio);
        SetGlobalPositionForPhysicsFrame(carryPosition, physicsFrame);

        gridPos = carryCharacter.gridPos;
    }

    private void ResolvePendingCarrier()
    {
        if (_pendingCarrierSyncId < 0)
        {
            return;
        }

        var control = TowerDefenseManager.CurrentControl;
        // Leaves the id pending if no control exists, the id is not registered yet, or the
        // character is not a zombie.
        if (!IsInstanceValid(control) || !control._syncCharacters.TryGetValue(_pendingCarrierSyncId, out var character) || character is not TowerDefenseZombie zombie || !IsInstanceValid(zombie))
        {
            return;
        }

        _pendingCarrierSyncId = -1;
        targetZombie = null;
        AttachCarryCharacter(zombie);
    }

    private void QueueNetworkCarrier(Godot.Collections.Dictionary data)
    {
        // A missing key reads as -1, which detaches any current carrier.
        var carrierSyncId = data.GetValueOrDefault("carrierSyncId", -1).AsInt32();
        if (carrierSyncId < 0)
        {
            _pendingCarrierSyncId = -1;
            DetachCarryCharacter(true);
            return;
        }

        // Already carrying the named zombie, so there is nothing to resolve.
        if (IsInstanceValid(carryCharacter) && carryCharacter.syncId == carrierSyncId)
        {
            _pendingCarrierSyncId = -1;
            return;
        }

        _pendingCarrierSyncId = carrierSyncId;
        ResolvePendingCarrier();
    }

    public void ImportNetworkSpawnState(Godot.Collections.Dictionary data)
    {
        if (data != null)
        {
            QueueNetworkCarrier(data);
        }
    }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        // Falls back to the pending id so an unresolved carrier is still reported; the value is -1
        // when there is neither.
        var carrierSyncId = IsInstanceValid(carryCharacter) ? carryCharacter.syncId : _pendingCarrierSyncId;
        return new Godot.Collections.Dictionary
        {
            ["carrierSyncId"] = carrierSyncId
        };
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        if (data != null)
        {
            QueueNetworkCarrier(data);
        }
    }

    private void DetachCarryCharacter(bool clearFlag)
    {
        // Unbinds before the validity check, so the callback is dropped even when the host is
        // already freed.
        UnbindAttachmentHost();

        if (!IsInstanceValid(carryCharacter))
        {
            carryCharacter = null;
            return;
        }

        if (clearFlag)
        {
            carryCharacter.hasSpikeball = false;
        }

        carryCharacter = null;
    }

    private void CarryCharacterUnavailable(TowerDefenseCharacter _character, bool silentlyRemoved)
    {
        DetachCarryCharacter(true);
        targetZombie = null;
        SilentlyRemoveAsOrphan();
    }

    private void ProcessTickDamage(double delta)
    {
        var retainedCharacter = carryCharacter;
        // A carrier that is now in this item's camp or has become immune ends the spikeball.
        if (retainedCharacter.camp == camp || retainedCharacter.IsEffectImmune)
        {
            Destroy(true);
            return;
        }

        _tickTime += delta;
        // Drains whole seconds, so one long frame can deal several hits: _tickTime 2.3 deals two
        // and leaves 0.3. The loop stops early if a hit kills or replaces the carrier, and the
        // remainder stays.
        while (_tickTime >= 1.0 && ReferenceEquals(carryCharacter, retainedCharacter) && IsInstanceValid(retainedCharacter) && !retainedCharacter.IsDie())
        {
            _tickTime -= 1.0;
            TowerDefenseCharacterEventHurt.Run(GetLogicalGlobalPosition(), retainedCharacter, attack, 3, true);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var data = new Godot.Collections.Dictionary
        {
            { "attack", attack }, { "tickTime", _tickTime }
        };

        if (IsInstanceValid(carryCharacter))
        {
            // The carrier is saved by node name and looked up under the character node on load.
            data["carryCharacterNodeName"] = carryCharacter.Name;
        }

        return data;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys fall back to 20 attack and a 0 tick time.
        attack = data.GetValueOrDefault("attack", 20.0).AsDouble();
        _tickTime = data.GetValueOrDefault("tickTime", 0.0).AsDouble();

        var carryNodeName = data.GetValueOrDefault("carryCharacterNodeName", "").AsString();
        if (string.IsNullOrEmpty(carryNodeName))
        {
            return;
        }

        var characterNode = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(characterNode))
        {
            return;
        }

        // If no zombie has that name, the item stays unattached.
        var carryNode = characterNode.GetNodeOrNull<TowerDefenseZombie>(carryNodeName);
        if (IsInstanceValid(carryNode))
        {
            _pendingCarrierSyncId = -1;
            AttachCarryCharacter(carryNode);
        }
    }
}
