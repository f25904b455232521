using Godot;

/// <summary>
/// A bungee zombie that drops a character onto its cell: it comes down from the sky, leaves the
/// payload there, and goes back up. The battle (and wave) operations opened for it are closed once
/// the payload is placed or the drop fails.
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseZombieBungiSpawn : TowerDefenseZombie
{
    // Packet name of the payload.
    [Export] public string characterName = "";
    [Export] public double dropHeight = 600;
    [Export] public double dropTime = 1.0;
    [Export] public double holdTime = 0.5;

    public TowerDefenseBattleFeatureWave waveOperationOwner;
    public int waveOperationId = -1;
    public TowerDefenseControlNew battleOperationOwner;
    public int battleOperationId = -1;
    // Place a plant payload even where planting would not be allowed.
    public bool skipPayloadPlacementCheck;

    private double _time;
    private bool _dropped;

    /// <summary>Every cell a plant covers (its anchor and extendGrid) has to exist on the map.</summary>
    public static bool HasPlantLandingFootprint(TowerDefensePlantConfig plantConfig, Vector2I gridPos)
    {
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.GetMapCell(gridPos)))
            return false;
        foreach (var offset in plantConfig.extendGrid)
        {
            if (!GodotObject.IsInstanceValid(TowerDefenseManager.GetMapCell(gridPos + offset)))
                return false;
        }
        return true;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (CachedEditorHint || isDestroy)
            return;
        _time += delta;
        double total = dropTime * 2 + holdTime;
        // Down, hold, then up again: the body hangs dropHeight above the cell at both ends.
        double t = _time < dropTime ? 1 - _time / dropTime
            : _time < dropTime + holdTime ? 0
            : Mathf.Min(1, (_time - dropTime - holdTime) / dropTime);
        if (IsInstanceValid(transformPoint))
            transformPoint.Position = new Vector2(transformPoint.Position.X, (float)(-dropHeight * t));
        if (!_dropped && _time >= dropTime)
        {
            _dropped = true;
            DropPayload();
        }
        if (_time >= total)
            Destroy();
    }

    private void DropPayload()
    {
        TowerDefenseCharacter payload = null;
        try
        {
            var packet = TowerDefenseManager.GetPacketConfig(characterName);
            if (IsInstanceValid(packet) && TowerDefenseManager.HasGameplayAuthority)
            {
                if (packet.characterConfig is TowerDefensePlantConfig)
                {
                    var cell = TowerDefenseManager.GetMapCell(gridPos);
                    // A plant lands only where it could be planted, unless told otherwise.
                    if (skipPayloadPlacementCheck || IsInstanceValid(cell) && cell.CanPacketPlant(packet, false, false, true))
                        payload = packet.Plant(gridPos, true, false, EconomyOwnerAccountId, false, false, this);
                }
                else
                {
                    var parent = TowerDefenseManager.GetCharacterNode();
                    payload = packet.Create(parent.ToLocal(GlobalPosition), gridPos, groundHeight, EconomyOwnerAccountId, this);
                    if (payload != null)
                    {
                        if (@override != null)
                            payload.@override = @override;
                        parent.AddChild(payload);
                    }
                }
            }
            if (IsInstanceValid(payload))
            {
                InheritSpawnCamp(payload, this);
                if (payload is TowerDefenseZombie zombie)
                    InheritBrainRetreat(zombie, this);
                (payload as TowerDefenseZombie)?.WalkReady();
                waveOperationOwner?.AddSpawnCharacter(payload);
                TowerDefenseManager.SyncBungiSpawn(characterName, payload, skipPayloadPlacementCheck);
            }
        }
        finally
        {
            CompleteOperations();
        }
    }

    private void CompleteOperations()
    {
        if (battleOperationId >= 0 && IsInstanceValid(battleOperationOwner))
            battleOperationOwner.CompletePendingBattleOperation(battleOperationId);
        if (waveOperationId >= 0 && IsInstanceValid(waveOperationOwner))
            waveOperationOwner.CompletePendingSpawnOperation(waveOperationId);
        battleOperationId = waveOperationId = -1;
    }

    public override void _ExitTree()
    {
        // A bungee removed before its drop still closes its operations.
        CompleteOperations();
        base._ExitTree();
    }
}
