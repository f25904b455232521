/*
 * Once idle in a running battle, the green apple starts an eight-second run. During the run it is
 * invincible, sits in the rewind group and has the manager refresh rewind effects. BatchUpdate
 * counts the timer down at the logic time scale and destroys the apple when it reaches zero. run
 * and runTimer are saved, so a loaded apple rejoins the group with its remaining time. Leaving the
 * group on destroy or tree exit refreshes the manager again.
 */
using System;
using Godot;

/// <summary>
/// The green (rewind) apple: while it runs it sits in the "AppleBack" group, which turns the
/// manager's backZombie/backPacket flags on (TowerDefenseManager.RefreshAppleRewindEffects); it
/// leaves after RunDuration, like the Apple.
/// </summary>
[Tool, GlobalClass]
public partial class TowerDefensePlantAppleGreen : TowerDefensePlant
{
    private const string RewindGroup = "AppleBack";
    private const double RunDuration = 8.0;

    public bool run;
    public double runTimer;

    public override void _ExitTree()
    {
        if (!Engine.IsEditorHint())
            LeaveRewind();
        base._ExitTree();
    }

    private static bool BattleRunning => GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl) && TowerDefenseManager.CurrentControl.isGameRunning;

    public override void IdleEntered()
    {
        if (!inGame || characterDisabled || !BattleRunning)
            return;
        // A loaded run rejoins the group without resetting its timer.
        if (run)
            JoinRewind();
        else
            RunApple();
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        // Until the run starts, IdleEntered is retried every idle frame, so an apple idle before
        // the battle runs starts once it does.
        if (!run)
            IdleEntered();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint() || !run || !CanRunAbility() || !BattleRunning)
            return;
        // A negative delta counts as zero; delta 0.016 at logic time scale 2 takes 0.032 s off the
        // timer.
        runTimer -= Math.Max(0.0, delta) * GetLogicTimeScale();
        if (runTimer <= 0)
            Destroy();
    }

    public void RunApple()
    {
        AudioManager.Instance.AudioPlay("Apple", AudioManagerEnum.TYPE.SFX, 0, true);
        sprite.SetAnimation("Running");
        instance.invincible = true;
        run = true;
        runTimer = RunDuration;
        JoinRewind();
    }

    private void JoinRewind()
    {
        AddToGroup(RewindGroup);
        TowerDefenseManager.Instance.RefreshAppleRewindEffects();
    }

    private void LeaveRewind()
    {
        // After DestroySet has left the group, the later _ExitTree call stops here and does not
        // refresh twice.
        if (!IsInGroup(RewindGroup))
            return;
        RemoveFromGroup(RewindGroup);
        if (IsInsideTree() && GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
            TowerDefenseManager.Instance.RefreshAppleRewindEffects();
    }

    public override void DestroySet()
    {
        base.DestroySet();
        LeaveRewind();
    }

    public override Godot.Collections.Dictionary ExportVariantSave() => new() { { "run", run }, { "runTimer", runTimer } };

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        run = data.GetValueOrDefault("run", false).AsBool();
        // Missing keys load as not running with a zero timer.
        runTimer = data.GetValueOrDefault("runTimer", 0.0d).AsDouble();
    }
}
