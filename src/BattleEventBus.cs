using System;
using Godot;

/// <summary>
/// Battle events that characters raise and the manager, plants and mods listen to.
/// </summary>
public partial class BattleEventBus : Node
{
    public static BattleEventBus Instance { get; private set; }

    /// <summary>
    /// packet, position, grid position, camp, scale, hitpoint scale, brain retreating.
    /// </summary>
    public event Action<TowerDefensePacketConfig, Vector2, Vector2, TowerDefenseEnum.CHARACTER_CAMP, double, double, bool> OnCharacterDestroy;
    public event Action<TowerDefenseCharacter> OnPlantManuallyPlanted;
    public event Action<TowerDefenseCharacter> OnCharacterSpawned;

    public override void _EnterTree()
    {
        Instance = this;
    }

    public void EmitCharacterDestroy(TowerDefensePacketConfig packet, Vector2 pos, Vector2 gridPos, TowerDefenseEnum.CHARACTER_CAMP camp, double scale = 1.0, double hitpointScale = 1.0, bool brainRetreating = false)
    {
        OnCharacterDestroy?.Invoke(packet, pos, gridPos, camp, scale, hitpointScale, brainRetreating);
    }

    public void EmitPlantManuallyPlanted(TowerDefenseCharacter plant) => OnPlantManuallyPlanted?.Invoke(plant);

    public void EmitCharacterSpawned(TowerDefenseCharacter character) => OnCharacterSpawned?.Invoke(character);
}
