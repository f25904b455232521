using static TowerDefenseEnum;

public partial class TowerDefenseZombie
{
    /// <summary>
    /// Held by an Apple's pause: the Apple pauses the zombie camp, a hypnotized Apple the plant camp.
    /// </summary>
    public bool isPause => TowerDefenseManager.Instance is { } manager && (camp == CHARACTER_CAMP.ZOMBIE ? manager.pauseZombie : manager.pausePlantCamp);
}
