using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// Runs the tutorial the level names ("Tutorial"): its steps pass in order, each by its condition,
/// checked every physics frame.
/// </summary>
[GlobalClass]
public partial class TowerDefenseBattleFeatureTutorial : TowerDefenseBattleFeature
{
    public TutorialConfig tutorial;
    public TutorialRunner runner;

    public override void Init(Godot.Collections.Dictionary data)
    {
        base.Init(data);
        tutorial = TowerDefenseManager.GetTutorial(data.GetValueOrDefault("Tutorial", "").AsString());
        var steps = new List<(Action, Func<bool>)>();
        foreach (var step in tutorial?.steps ?? new())
        {
            // The config is shared by every battle of the level: each run counts on its own copy.
            var condition = (TutorialConditionConfig)step.condition.Duplicate();
            steps.Add((() => { condition.Init(step.data); condition.Enter(); }, condition.Step));
        }
        runner = new TutorialRunner(steps);
    }

    public override Task GameInit()
    {
        runner.Start();
        return base.GameInit();
    }

    // A restored battle runs its tutorial from the start.
    public override Task GameInitFromProgress() => GameInit();

    public override void Process(double delta) => runner.Process();
}
