/*
 * A tower-defense robot zombie that switches outer-arm sprite filters as it attacks, loses its arm
 * or takes armor damage, and that explodes when destroyed. On destruction it shakes the camera,
 * spawns an explosion effect and damaging explosion, and heals up to five living robots in the
 * same group and camp. It then waits one physics frame before running the base destruction. The
 * halfHp, isAttack and over flags are saved and restored, and halfHp re-applies its arm filter on
 * load.
 */
using System;
using System.Collections.Generic;
using Godot;

[Tool]
public partial class TowerDefenseZombieRobot : TowerDefenseZombie
{
    [Export] public Godot.Collections.Array<TowerDefenseCharacterEventBase> eventList = new Godot.Collections.Array<TowerDefenseCharacterEventBase>();

    public bool halfHp;

    public bool isAttack;

    public bool over;

    private static PackedScene _robotExplosionScene;


    /// <summary>
    /// Loaded on first use and cached in a static field, so all robot instances share one scene.
    /// </summary>
    private static PackedScene RobotExplosionScene =>
        _robotExplosionScene ?? (_robotExplosionScene =
            GD.Load<PackedScene>("uid://cxnt2jbnk48fp"));

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        ConfigureWaterLineVisualLayers(new[] { "Zombie_duckytube", "Zombie_whitewater", "Zombie_whitewater2" });
    }

    public override void AttackEntered()
    {
        base.AttackEntered();
        isAttack = true;
        // With a shield, the upper outer arm is filtered; hand and lower arm only while the arm is
        // intact (halfHp false).
        if (HasShield())
        {
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
            if (!halfHp)
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" },
                    true);
        }
    }

    public override void AttackExited()
    {
        base.AttackExited();
        isAttack = false;
        // Clears all three arm filters, including those set by AttackEntered or
        // ArmorDamagePointReach.
        if (HasShield())
            sprite.SetFliters(new Godot.Collections.Array
                    { "Zombie_outerarm_upper", "Zombie_outerarm_hand", "Zombie_outerarm_lower" },
                false);
    }

    public override void DieProcessing(double delta)
    {
        base.DieProcessing(delta);
        // Death plays at twice the zombie's own time scale.
        sprite.timeScale = timeScale * 2;
    }

    public override void DamagePointReach(string damangePointName)
    {
        base.DamagePointReach(damangePointName);
        if (damangePointName == "Arm")
        {
            // Once the arm is lost, halfHp stops the hand and lower-arm filters from being applied
            // again.
            halfHp = true;
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
        }
    }

    public override void ArmorDamagePointReach(string armorName, int stage)
    {
        base.ArmorDamagePointReach(armorName, stage);
        // Re-applies the attack-time arm filters when an armor stage above zero is reached
        // mid-attack.
        if (isAttack && HasShield() && stage > 0)
        {
            sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
            if (!halfHp)
                sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_hand", "Zombie_outerarm_lower" },
                    true);
        }
    }

    public override async void DestroySet()
    {
        // The method is async, so this flag stops a second call from exploding and healing again
        // before the awaited frame.
        if (over) return;
        over = true;
        ViewManager.Instance.CameraShake(
            new Vector2((float)GD.RandRange(-1, 1), (float)GD.RandRange(-1, 1)), 5.0, 0.05, 4);
        var position = GetLogicalGlobalPosition();
        var explosion = TowerDefenseManager.CreateEffectParticlesOnce(RobotExplosionScene, gridPos);
        explosion.GlobalPosition = position;
        TowerDefenseManager.GetCharacterNode().AddChild(explosion);
        TowerDefenseExplode.CreateExplode(position, new Vector2(0.25f, 0.25f), eventList,
            new Godot.Collections.Array<TowerDefenseCharacter>(), camp, -1, true, true, -1, 0);
        var count = 0;
        foreach (var node in GetTree().GetNodesInGroup(config.name))
        {
            // At most five robots are healed, in the order the group returns them.
            if (count >= 5) break;
            if (node is TowerDefenseZombieRobot robot && robot != this && robot.camp == camp &&
                GodotObject.IsInstanceValid(robot.instance) && !robot.die && !robot.nearDie &&
                !(robot.instance.hitpoints >= 3000))
            {
                // Caps healing at 500 and at the 3000 ceiling: 2700 hp gets 300, 1000 hp gets 500.
                var health = Math.Min(500, 3000 - robot.instance.hitpoints);
                robot.Health(health);
                count++;
            }
        }

        // Base destruction is deferred until the next physics frame.
        await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        base.DestroySet();
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            { "over", over },
            { "halfHp", halfHp },
            { "isAttack", isAttack }
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys read as false.
        over = DictionaryExtensions.GetValueOrDefault(data, "over", false).AsBool();
        halfHp = DictionaryExtensions.GetValueOrDefault(data, "halfHp", false).AsBool();
        isAttack = DictionaryExtensions.GetValueOrDefault(data, "isAttack", false).AsBool();
        // Only the arm-loss filter is restored; attack-time filters are not re-applied here.
        if (halfHp) sprite.SetFliters(new Godot.Collections.Array { "Zombie_outerarm_upper" }, true);
    }
}
