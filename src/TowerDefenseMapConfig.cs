using Godot;
using Godot.Collections;

/// <summary>
/// A battle map: its grid, its cells and its special rules.
/// </summary>
[GlobalClass, Tool]
public partial class TowerDefenseMapConfig : Resource
{
    // Special rule that keeps nocturnal plants awake.
    public static readonly StringName RuleNoSleep = "NoSleep";

    [Export] public bool isNight;
    [Export] public bool useSunFall = true;
    [Export] public Vector2I gridNum = new(9, 5);
    [Export] public Vector2 gridSize = new(80, 100);
    [Export] public Vector2 gridBeginPos = new(100, 80);
    [Export] public double plantOffset = 50;
    [Export] public Vector2 mapOffset;
    [Export] public Vector2 mapSize = new(1400, 600);
    // Left, top, right and bottom borders of the battlefield.
    [Export] public Vector4 edge = new(0, 0, 1400, 600);
    // Per row: whether it can be planted on.
    [Export] public Array<bool> lineUse = new();
    [Export] public Array<TowerDefenseCellConfig> cellConfig = new();

    [Export] public Array<StringName> specialRules = new();
    // Share of eating damage that heals the eater.
    [Export] public double attackDpsLifestealRatio;
    // Packet types whose cost does not grow as more of them are planted.
    [Export] public Array<TowerDefenseEnum.PACKET_TYPE> fixedCostPacketTypes = new();
    [Export] public Dictionary<TowerDefenseEnum.PACKET_TYPE, double> packetCooldownScale = new();
    // Zombie speed multiplier per grid column (1-based); missing columns keep 1.
    [Export] public Array<double> zombieColumnSpeedScale = new();
    // Multiplies the time scale characters start with on this map.
    [Export] public double characterTimeScale = 1;

    public bool HasSpecialRule(StringName ruleId) => specialRules.Contains(ruleId);

    public bool SpecialRulesPreventSleep() => HasSpecialRule(RuleNoSleep);

    public double GetAttackDpsLifestealRatio() => attackDpsLifestealRatio;

    public bool IgnoresDynamicPacketCostGrowth(TowerDefenseEnum.PACKET_TYPE packetType) =>
        fixedCostPacketTypes.Contains(packetType);

    public double ApplyPacketCooldownRules(TowerDefenseEnum.PACKET_TYPE packetType, double multiplier,
        TowerDefenseCharacterConfig characterConfig = null) =>
        packetCooldownScale.TryGetValue(packetType, out double scale) ? multiplier * scale : multiplier;

    public double GetZombieColumnSpeedMultiplier(int gridX) =>
        gridX >= 1 && gridX <= zombieColumnSpeedScale.Count ? zombieColumnSpeedScale[gridX - 1] : 1.0;

    public void ApplyCharacterRules(TowerDefenseCharacter character)
    {
        character.timeScaleInit *= characterTimeScale;
    }
}
