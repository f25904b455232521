/*
 * A plant that, once it goes idle in a running game, wakes every friendly character and every
 * zombie that is not effect-immune. Zombies whose waking triggers a deathrattle spawn their
 * replacement and are then destroyed. The plant then runs invincibly for a fixed time before
 * destroying itself. While running it belongs to a scene-tree group named by its hypnosis state,
 * and the manager refreshes the pause effects after each join or leave. Run state and remaining
 * time survive save and load.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.Json;
using Godot;

[Tool, GlobalClass, ScriptPath("res://Asset/Anime/Character/Plant/Star/Apple/Scene/TowerDefensePlantApple.cs")]
public partial class TowerDefensePlantApple : TowerDefensePlant
{
    public bool run;
    public double runTimer;

    /// <summary>
    /// Tracks the current group membership, so the old group name can still be left after hypnosis
    /// changes it.
    /// </summary>
    private bool _effectActive;
    private string _effectGroup;

    private const double RunDuration = 8.0;

    private string EffectGroup => instance.hypnoses
        ? "ApplePauseHypnoses"
        : "ApplePause";

    public override void _Ready()
    {
        base._Ready();
    }

    public override void _ExitTree()
    {
        if (!Engine.IsEditorHint())
            ReleaseEffectLease();

        base._ExitTree();
    }

    public override void IdleEntered()
    {
        if (!inGame)
        {
            return;
        }

        if (!GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl) || !TowerDefenseManager.CurrentControl.isGameRunning)
        {
            return;
        }

        if (characterDisabled)
        {
            return;
        }


        if (run)
        {
            ResumeEffect();
            return;
        }
        RunApple();
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);


        sprite.timeScale = timeScale * 2;
        // IdleEntered returns early while the game is stopped or the plant is disabled, so it is
        // retried each idle frame until the run starts.
        if (!run)
            IdleEntered();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);

        if (Engine.IsEditorHint())
        {
            return;
        }

        if (!inGame)
        {
            return;
        }

        if (!GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl) ||
            !TowerDefenseManager.CurrentControl.isGameRunning)
        {
            return;
        }

        if (!run)
            return;

        // While disabled, the plant leaves the group and freezes its sprite. Otherwise it rejoins
        // if it is out of the group or the group name no longer matches its hypnosis state.
        if (characterDisabled)
        {
            if (_effectActive)
                PauseEffect();
        }
        else if (!_effectActive || _effectGroup != EffectGroup)
        {
            ResumeEffect();
        }

        // The countdown stalls whenever the ability cannot run.
        if (!CanRunAbility())
        {
            return;
        }

        // Negative deltas are clamped to zero. At logic scale 2, a 0.016 s frame removes 0.032 s,
        // so the 8 s run ends after 4 real seconds.
        runTimer -= Math.Max(0.0, delta) * GetLogicTimeScale();
        if (runTimer <= 0)
        {
            Destroy();
        }
    }

    public void RunApple()
    {
        foreach (var characterN in TowerDefenseManager.Instance.GetCampFriendly(camp, true))
        {
            var character = (TowerDefenseCharacter)characterN;
            character.WakeUp();
        }

        var zombies = new List<TowerDefenseZombie>();
        foreach (var targetVariant in TowerDefenseManager.Instance.GetZombie())
        {
            if (targetVariant.AsGodotObject() is TowerDefenseZombie zombie)
                zombies.Add(zombie);
        }

        // Destruction waits until every zombie has been woken.
        var deadlyZombies = new List<TowerDefenseZombie>();
        foreach (var zombie in zombies)
        {
            if (zombie.IsEffectImmune)
                continue;

            zombie.WakeUp();
            if (zombie.WakeTriggersDeathrattle)
            {
                zombie.SpawnDeathReplacement();
                deadlyZombies.Add(zombie);
            }
        }

        foreach (var zombie in deadlyZombies)
            zombie.Destroy();


        AudioManager.Instance.AudioPlay("Apple", AudioManagerEnum.TYPE.SFX, 0, true);
        sprite.SetAnimation("Running");
        instance.invincible = true;
        run = true;

        runTimer = RunDuration;

        ActivateEffect();
    }

    private void ActivateEffect()
    {
        // Leaving the previous group first keeps the plant in at most one group.
        if (_effectGroup != null)
            RemoveFromGroup(_effectGroup);

        _effectGroup = EffectGroup;
        AddToGroup(_effectGroup);
        _effectActive = true;

        TowerDefenseManager.Instance.RefreshApplePauseEffects();
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();

        // A hypnosis flip during the effect moves the plant to the group for its new state.
        if (_effectActive)
            ActivateEffect();
    }

    private void PauseEffect()
    {
        ReleaseEffectLease();
        sprite.pause = true;
    }

    private void ResumeEffect()
    {
        ActivateEffect();
        sprite.pause = false;
    }

    public override async void DestroySet()
    {
        base.DestroySet();
        // The refresh is deferred one physics frame rather than done immediately.
        ReleaseEffectLease(false);

        await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        ClearGlobalEffectIfUnowned();
    }

    private void ReleaseEffectLease(bool clearGlobalEffect = true)
    {
        // Releasing is skipped when the plant has never run and is not in a group.
        if (!_effectActive && !run)
            return;

        _effectActive = false;

        if (_effectGroup != null)
            RemoveFromGroup(_effectGroup);
        _effectGroup = null;

        if (clearGlobalEffect)
            ClearGlobalEffectIfUnowned();
    }

    private void ClearGlobalEffectIfUnowned()
    {
        // No refresh happens once the node has left the tree or the manager is gone.
        if (!IsInsideTree() ||
            !GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
        {
            return;
        }

        TowerDefenseManager.Instance.RefreshApplePauseEffects();
    }


    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary()
        {
            { "run", run },
            { "runTimer", runTimer }
        };
    }

    /// <summary>
    /// Missing keys mean not running with zero time. A restored run rejoins its group in
    /// BatchUpdate because _effectActive starts false.
    /// </summary>
    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        run = data.GetValueOrDefault("run", false).AsBool();
        runTimer = data.GetValueOrDefault("runTimer", 0.0d).AsDouble();
    }
}
