using Godot;

/// <summary>
/// The Halloween map's ghost: a jack ghost without a jack box, which the map sets on a zombie to
/// possess it.
/// </summary>
[Tool]
public partial class TowerDefenseZombieGhost : TowerDefenseZombieJackGhost
{
    public TowerDefenseZombieGhost() => hasJackBox = false;
}
