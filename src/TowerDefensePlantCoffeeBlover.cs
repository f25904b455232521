/*
 * A plant that, once placed and with the game running, plays its blow animation, becomes
 * invincible and wakes each friendly plant or zombie in its camp with a Coffee buff. The
 * animation's "blow" event asks the blover component to execute. The component's repeat event
 * wakes the allies again, and its blow-over event destroys the plant. The run flag makes this
 * start happen only once, and it is kept in saves.
 */
using static Godot.GD;
using Godot;
using System.Collections.Generic;
using Godot.Collections;

#nullable enable
[Tool]
public partial class TowerDefensePlantCoffeeBlover : TowerDefensePlant
{
    private BloverComponent _bloverComponent;
    public bool run;

    public override void _Ready()
    {
        base._Ready();
        // In the editor nothing is fetched or bound, so _bloverComponent stays null and the
        // null-conditional calls below do nothing.
        if (Godot.Engine.IsEditorHint())
        {
            return;
        }
        _bloverComponent = componentManager.GetRuntime<BloverComponent>();
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        // Handlers are attached only while the component is not released, and _ExitTree detaches
        // them under the same check.
        if (_bloverComponent?.IsReleased == false)
        {
            _bloverComponent.OnBlowOver += BlowOver;
            _bloverComponent.OnBlowRepeated += WakeAllies;
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_bloverComponent?.IsReleased == false)
        {
            _bloverComponent.OnBlowOver -= BlowOver;
            _bloverComponent.OnBlowRepeated -= WakeAllies;
        }
    }

    public override void IdleEntered()
    {
        if (!inGame)
        {
            return;
        }
        if (!TowerDefenseManager.Instance.currentControl.isGameRunning)
        {
            return;
        }
        Run();
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        sprite.timeScale = timeScale * 2;
        if (!inGame)
        {
            return;
        }
        if (!TowerDefenseManager.Instance.currentControl.isGameRunning)
        {
            return;
        }
        // Checked every idle frame, so the plant still starts if the game begins running after
        // idle was entered.
        if (!run)
        {
            Run();
        }
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        switch (command)
        {
            case "blow":
                _bloverComponent?.RequestExecute();
                break;
        }
    }

    public void Run()
    {
        if (run)
        {
            return;
        }
        (_bloverComponent ?? (_bloverComponent = componentManager.GetRuntime<BloverComponent>())).PlayBlowAnimation(false);
        instance.invincible = true;
        WakeAllies();
        run = true;
    }

    private void WakeAllies()
    {
        // Only the side with gameplay authority applies wake-ups and buffs.
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        foreach (var i in TowerDefenseManager.Instance.GetCampFriendly(camp, true, true))
        {
            var c = i.As<TowerDefenseCharacter>();
            if (
                c is TowerDefensePlant ||
                c is TowerDefenseZombie
            )
            {
                if (GodotObject.IsInstanceValid(c))
                {
                    if (!c.IsEffectImmune && !(c is TowerDefensePlantBowlingBase))
                    {
                        c.WakeUp();
                        var buff = new TowerDefenseCharacterBuffCoffee
                        {
                            key = "Coffee",
                        };
                        c.BuffAdd(buff);
                    }
                }
            }
        }
    }

    public void BlowOver()
    {
        Destroy(true);
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new()
        {
            ["run"] = run,
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // A missing key loads as false, so the plant starts again at its next idle.
        run = (data.ContainsKey("run") ? data["run"].AsBool() : false);
    }
}
