using Godot;

/// <summary>
/// One zombie death, kept so that revival effects (angel, grave) can bring it back.
/// </summary>
public sealed record TowerDefenseDeathRecord(
    TowerDefensePacketConfig Packet,
    Vector2 Position,
    Vector2I GridPos,
    TowerDefenseEnum.CHARACTER_CAMP Camp,
    double Scale,
    double HitpointScale,
    bool Hypnoses,
    bool AngelEligible,
    bool BrainRetreating);
