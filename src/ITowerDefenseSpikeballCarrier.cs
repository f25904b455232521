// A spikeball item that rides on a zombie: Carry attaches it and gives the carried zombie, or null when refused.
public interface ITowerDefenseSpikeballCarrier
{
    TowerDefenseCharacter Carry(TowerDefenseZombie character);
}
