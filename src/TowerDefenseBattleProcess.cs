using DALVEVAN.ModEditor.ModSystem;
using Godot;

/// <summary>
/// Decides how a battle ends. The base rule: the battle is lost once the control says so, and won
/// when every wave has been sent, nothing is pending and no zombie-camp character is left.
/// </summary>
public partial class TowerDefenseBattleProcess : Node
{
    public TowerDefenseControlNew control;

    public virtual bool EvaluateOutcome()
    {
        if (!IsInstanceValid(control) || !control.isGameRunning) return false;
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
}
