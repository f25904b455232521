/// <summary>
/// The sandbox battle: it never ends by itself and is ready for editing once the battle runs.
/// </summary>
public partial class TowerDefenseBattleProcessSandbox : TowerDefenseBattleProcess
{
    public bool IsReady => IsInstanceValid(control) && control.isGameRunning;

    public override bool EvaluateOutcome() => false;
}
