using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Decides how a battle ends. The base rule: the battle is lost once a zombie reaches the house,
/// and won when every wave has been sent, nothing is pending and no zombie-camp character is left.
/// </summary>
public partial class TowerDefenseBattleProcess : Node
{
    public TowerDefenseControlNew control;

    public virtual bool EvaluateOutcome()
    {
        if (!IsInstanceValid(control) || !control.isGameRunning) return false;
        var manager = TowerDefenseManager.Instance;
        foreach (var character in manager.characterRegistry.GetCleanCharactersList())
        {
            if (character is TowerDefenseZombie && character.camp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE && !character.die && !character.isDestroy
                && ReachedHouse(character.GetLogicalGlobalPosition().X, manager.GetMapGroundLeft(), manager.gridSize.X))
                control.isGameFail = true;
        }
        if (control.isGameFail)
        {
            control.GameOver(false);
            return true;
        }
        var wave = control.GetFeature("Wave") as TowerDefenseBattleFeatureWave;
        if (wave == null || !wave.IsFinished || control.HasPendingVictoryOperations) return false;
        foreach (var character in TowerDefenseManager.Instance.characterRegistry.GetCleanCharactersList())
        {
            if (character.camp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE && !character.die && !character.isDestroy) return false;
        }
        if (!ValriLioExtensions.Modify(ValriLioLevelPoints.VictoryGate, new(ValriLioModeService.ModeKey(control, this), true)).Allowed) return false;
        control.GameOver(true);
        return true;
    }

    /// <summary>
    /// A zombie has reached the house once it walks a cell left of the ground, past where the
    /// line's mower waits.
    /// </summary>
    public static bool ReachedHouse(float x, double groundLeft, float cellWidth) => x < groundLeft - cellWidth;
}
