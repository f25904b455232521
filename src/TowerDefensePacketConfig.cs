using Godot;
using Godot.Collections;

/// <summary>
/// A packet (seed card): the character it spawns, its cost and cooldowns, and how it looks.
/// The override* fields are the runtime values of a copy; -1 leaves the exported value.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefensePacketConfig : Resource
{
    [Export] public string name = "";
    [Export] public string saveKey = "";
    [Export] public TowerDefenseCharacterConfig characterConfig;
    [Export] public TowerDefenseEnum.PACKET_TYPE type = TowerDefenseEnum.PACKET_TYPE.WHITE;
    [Export] public int cost = 100;
    [Export] public bool canChangeCost = true;
    [Export] public int weight = 100;
    [Export] public Array<string> initArmor = new();
    // A packet that stands for a drop spawns dropAmount of dropItem instead of a card.
    [Export] public DropItemConfig dropItem;
    [Export] public int dropAmount = 1;

    [Export] public string packetAnimeClip = "Idle";
    [Export] public Vector2 packetAnimeOffset;
    [Export] public Vector2 packetAnimeScale = Vector2.One;
    [Export] public bool packetFlip;

    public TowerDefensePacketOverride _override;
    public bool overrideHypnoses;
    public int overrideCost = -1;
    public int overrideCostRise = -1;
    public double overridePacketCooldown = -1;
    public double overrideStartingCooldown = -1;
    public int overrideWeight = -1;
    public int overrideWavePointCost = -1;

    public TowerDefenseEnum.PACKET_TYPE _GetType() => type;

    public bool GetHypnoses() => overrideHypnoses || (IsInstanceValid(_override) && _override.hypnoses);

    public int GetWeight() => overrideWeight >= 0 ? overrideWeight : weight;

    /// <summary>
    /// The cost; with useChangeCost, a level change-cost entry for this packet replaces it.
    /// </summary>
    public int GetCost(bool useChangeCost)
    {
        int result = overrideCost >= 0 ? overrideCost : cost;
        if (!useChangeCost || !canChangeCost)
            return result;
        foreach (var changeCost in TowerDefenseManager.GetChangeCostList())
        {
            if (IsInstanceValid(changeCost) && changeCost.saveKey == saveKey)
                result = changeCost.cost;
        }
        return result;
    }

    /// <summary>
    /// A copy that keeps this copy's runtime values (Duplicate copies only the exported ones).
    /// </summary>
    public TowerDefensePacketConfig CreateRuntimeStateCopy()
    {
        var copy = CreateSpawnRuntimeCopy();
        copy._override = _override;
        return copy;
    }

    /// <summary>
    /// A copy to spawn from, with this packet's runtime values and without its override.
    /// </summary>
    public TowerDefensePacketConfig CreateSpawnRuntimeCopy()
    {
        var copy = (TowerDefensePacketConfig)Duplicate();
        copy.overrideHypnoses = overrideHypnoses;
        copy.overrideCost = overrideCost;
        copy.overrideCostRise = overrideCostRise;
        copy.overridePacketCooldown = overridePacketCooldown;
        copy.overrideStartingCooldown = overrideStartingCooldown;
        copy.overrideWeight = overrideWeight;
        copy.overrideWavePointCost = overrideWavePointCost;
        return copy;
    }

    /// <summary>
    /// Creates the packet's character at a position in the character node's space, not yet in the
    /// tree: the caller adds it.
    /// </summary>
    public TowerDefenseCharacter Create(Vector2 position, Vector2I gridPos, double groundHeight,
        EconomyAccountId accountId = default, TowerDefenseCharacter externalCall = null,
        bool editorPreviewMode = false, bool inGame = true)
    {
        if (TowerDefenseManager.Instance == null || !IsInstanceValid(characterConfig))
            return null;
        var character = TowerDefenseManager.Instance.CreateCharacter(characterConfig.name, gridPos);
        if (!IsInstanceValid(character))
            return null;
        character.packet = this;
        character.config = characterConfig;
        character.Position = position;
        character.groundHeight = groundHeight;
        // A spawn without its own account earns for the account of the character that made it.
        character.EconomyOwnerAccountId = accountId.IsValid || !IsInstanceValid(externalCall)
            ? accountId
            : externalCall.EconomyOwnerAccountId;
        character.editorPreviewMode = editorPreviewMode;
        character.inGame = inGame;
        if (GetHypnoses())
            character.EnsureSpawnHypnosis(true);
        return character;
    }

    public TowerDefenseCharacter Create(EconomyAccountId accountId, Vector2 position, Vector2I gridPos,
        double groundHeight, TowerDefenseCharacter externalCall = null) =>
        Create(position, gridPos, groundHeight, accountId, externalCall);

    /// <summary>
    /// Plants the packet's character on a map cell: at the cell's plant position and ground
    /// height, in the cell and the battle. visible plays the planting sound, attackReady sets a
    /// zombie walking at once, and a small one is planted at half size.
    /// </summary>
    public TowerDefenseCharacter Plant(Vector2I gridPos, bool visible = true, bool attackReady = false,
        EconomyAccountId accountId = default, bool isSmall = false, bool editorPreviewMode = false,
        TowerDefenseCharacter externalCall = null)
    {
        var parent = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(parent))
            return null;
        var cell = TowerDefenseManager.GetMapCell(gridPos);
        var character = Create(parent.ToLocal(TowerDefenseManager.GetMapCellPlantPos(gridPos)), gridPos,
            IsInstanceValid(cell) ? cell.GetGroundHeight() : 0, accountId, externalCall, editorPreviewMode);
        if (character == null)
            return null;
        if (IsInstanceValid(cell))
        {
            character.cell = cell;
            cell.AddCharacter(character);
        }
        parent.AddChild(character);
        if (attackReady && character is TowerDefenseZombie zombie)
            zombie.WalkReady();
        if (isSmall)
            character.SetHitpointAndScale(character.instance?.hitpointScale ?? 1, new Vector2(0.5f, 0.5f));
        if (visible)
            AudioManager.Instance?.AudioPlay("Plant", AudioManagerEnum.TYPE.SFX);
        return character;
    }

    // The one-argument form Godot can call by name (CallDeferred).
    public TowerDefenseCharacter Plant(Vector2I gridPos) => Plant(gridPos, true);

    public TowerDefenseCharacter Plant(EconomyAccountId accountId, Vector2I gridPos, bool visible = true,
        bool attackReady = false, bool isSmall = false, TowerDefenseCharacter externalCall = null) =>
        Plant(gridPos, visible, attackReady, accountId, isSmall, false, externalCall);
}
