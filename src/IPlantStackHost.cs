/// <summary>A character that other plants may be stacked onto.</summary>
public interface IPlantStackHost
{
    string stackPlacementKind { get; }
    bool CanStackPlant(TowerDefensePacketConfig packet);
}
