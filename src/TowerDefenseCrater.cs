using Godot;

/// <summary>
/// A crater left by a blast: it blocks its cell until it weathers away after the config's
/// dieDownTime (some craters raise a zombie as they go).
/// </summary>
[Tool]
[GlobalClass]
public partial class TowerDefenseCrater : TowerDefenseCharacter
{
    // Set by effects that keep the crater from weathering (and from reviving anything).
    public bool weatheringDisabled;
    private double _dieDownTimer;

    // Whether the crater will still raise something when it weathers.
    public virtual bool HasPendingRevival => false;

    public override void BatchUpdate(double delta)
    {
        if (!inGame || isDestroy || weatheringDisabled || config is not TowerDefenseCraterConfig craterConfig)
            return;
        _dieDownTimer += delta;
        if (_dieDownTimer < craterConfig.dieDownTime)
            return;
        DieDown();
        if (!isDestroy)
            Destroy();
    }

    /// <summary>The crater has weathered away.</summary>
    public virtual void DieDown()
    {
        Destroy();
    }

    /// <summary>Raises a zombie of the crater's camp where the crater was.</summary>
    protected TowerDefenseCharacter SpawnWeatheredZombie(string characterName)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
            return null;
        var zombie = CreateCharacter(characterName, GetLogicalGlobalPosition(), gridPos, groundHeight, this);
        if (IsInstanceValid(zombie))
        {
            ApplySpawnCampWhenReady(zombie, TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE);
            (zombie as TowerDefenseZombie)?.WalkReady();
            TowerDefenseManager.PublishSpawnedCharacter(characterName, zombie, true, 0, true);
        }
        return zombie;
    }
}
