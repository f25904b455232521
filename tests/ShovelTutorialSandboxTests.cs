/*
 * Drives TutorialRunner with two steps whose enter actions and conditions write to one shared log.
 * Flipping the met flags between Process calls shows when each step is entered and checked.
 */
using System;
using System.Collections.Generic;
using Xunit;

// The level tutorial's step order (TutorialRunner) with plain conditions in place of the engine's.
public class ShovelTutorialSandboxTests
{
    [Fact]
    public void TutorialStepsPassInOrderEachEnteredWhenThePreviousIsMet()
    {
        var log = new List<string>();
        var met = new bool[2];
        var steps = new List<(Action, Func<bool>)>();
        for (int i = 0; i < met.Length; i++)
        {
            // Each lambda captures its own copy of the step number; capturing i would see its
            // final value 2 and index past met.
            int index = i;
            steps.Add((() => log.Add("enter " + index), () => { log.Add("step " + index); return met[index]; }));
        }
        var runner = new TutorialRunner(steps);

        runner.Start();
        runner.Process();
        runner.Process();
        Assert.Equal(0, runner.Current);
        met[0] = true;
        runner.Process();
        Assert.Equal(1, runner.Current);
        runner.Process();
        met[1] = true;
        runner.Process();
        Assert.True(runner.IsFinished);
        runner.Process();

        // Start enters step 0 without checking it. Each Process checks the current condition once,
        // and a met condition enters the next step in the same call. Once finished, Process logs
        // nothing.
        Assert.Equal(new[] { "enter 0", "step 0", "step 0", "step 0", "enter 1", "step 1", "step 1" }, log);
    }
}
