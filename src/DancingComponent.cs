using Godot;

/// <summary>
/// Summons backup dancers (the dancerPacketName packet) into the cells around its character,
/// rising out of the ground and walking at once, and shows the summon on its character.
/// </summary>
public class DancingComponent : CharacterComponentRuntime
{
    private static readonly Vector2I[] DancerOffsets = { Vector2I.Up, Vector2I.Down, Vector2I.Left, Vector2I.Right };

    public string dancerPacketName = "";

    private DancingComponentDefinition Definition => ComponentDefinition as DancingComponentDefinition;

    protected override void OnBound()
    {
        if (Definition != null && string.IsNullOrEmpty(dancerPacketName))
            dancerPacketName = Definition.dancerPacketName;
    }

    /// <summary>
    /// One dancer in each neighbouring cell on the map, in this character's camp; source lends its
    /// dancer packet (a hypnotised eater summoning the shroom's dancers).
    /// </summary>
    public void SpawnDancer(EconomyAccountId accountId = default, DancingComponent source = null)
    {
        string packetName = string.IsNullOrEmpty(source?.dancerPacketName) ? dancerPacketName : source.dancerPacketName;
        var packet = TowerDefenseManager.GetPacketConfig(packetName);
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(packet) || !GodotObject.IsInstanceValid(manager) || !TowerDefenseManager.HasGameplayAuthority)
            return;
        foreach (var offset in DancerOffsets)
        {
            Vector2I grid = Owner.gridPos + offset;
            if (!manager.CheckMapGridPosIn(grid))
                continue;
            var dancer = packet.Plant(accountId.IsValid ? accountId : Owner.EconomyOwnerAccountId, grid, false, false, false, Owner);
            if (!GodotObject.IsInstanceValid(dancer))
                continue;
            TowerDefenseCharacter.InheritSpawnCamp(dancer, Owner);
            TowerDefenseManager.PublishSpawnedCharacter(packet.saveKey, dancer, true, Definition?.riseDuration ?? 1.0, true);
        }
    }

    public void PlaySummonPresentation()
    {
        AudioManager.Instance?.AudioPlay("Dancer", AudioManagerEnum.TYPE.SFX);
        RestoreSummonPresentation();
    }

    /// <summary>Shows the summoned look at once (a restored or late-joined summon).</summary>
    public void RestoreSummonPresentation()
    {
        string fliter = Definition?.summonFliter ?? "";
        if (fliter.Length > 0 && GodotObject.IsInstanceValid(Owner.sprite))
            Owner.sprite.SetFliter(fliter, true);
    }
}
