/*
 * Makes a zombie attack itself for a limited time. Enter points the zombie's attack component back
 * at the zombie, and Step advances a timer until the buff expires or the zombie stops qualifying.
 * While the buff runs, UpdatePlayback freezes the zombie's animation unless it is in a state that
 * delivers the self attack. Exit clears the self-target, and Refresh extends the remaining time.
 */
using Godot;
using static StateMachine;
using System;

[GlobalClass]
public partial class TowerDefenseCharacterBuffSelfAttack : TowerDefenseCharacterBuffConfig
{
    /// <summary>
    /// Total duration; currentTime counts up toward it.
    /// </summary>
    [Export]
    public double time = 5;
    [Export]
    public double currentTime;
    [Export]
    public double damageTime;
    [Export]
    public bool contactHitApplied;

    public override bool HasPendingDamage => true;

    /// <summary>Tints with the charm colour unless the target is already hypnotised.</summary>
    public override Color FrameMeshColorMultiplier =>
        !(character?.instance?.hypnoses ?? false) ? TowerDefenseCharacterBuffHypnoses.CharmColor : Colors.White;

    public override void _Init()
    {
        key = "SelfAttack";
    }

    public override TowerDefenseCharacterBuffConfig CreateRuntimeInstance()
    {
        // The copy carries timer progress and flags, so each runtime instance keeps its own state.
        return new TowerDefenseCharacterBuffSelfAttack
        {
            key = "SelfAttack",
            refresh = refresh,
            canFliter = canFliter,
            time = time,
            currentTime = currentTime,
            damageTime = damageTime,
            contactHitApplied = contactHitApplied
        };
    }

    internal static bool CanApply(TowerDefenseCharacter target)
    {
        // Only ordinary, living zombies with a valid non-hologram instance qualify; bosses and
        // effect- or hard-control-immune zombies are excluded.
        return target is TowerDefenseZombie &&
               GodotObject.IsInstanceValid(target) &&
               !target.IsBossCharacter &&
               !target.IsEffectImmune &&
               !target.IsHardControlImmune &&
               !target.die &&
               !target.nearDie &&
               !target.isDestroy &&
               GodotObject.IsInstanceValid(target.instance) &&
               !target.instance.hologram;
    }

    public override bool CanApplyTo(TowerDefenseCharacter target) => CanApply(target);

    internal static bool IsActive(TowerDefenseCharacter target)
    {
        return target is TowerDefenseZombie && (target.buff?.BuffHas("SelfAttack") ?? false);
    }

    public override void Enter()
    {
        if (!CanApply(character) || character is not TowerDefenseZombie zombie || zombie.attackComponent is not { IsReleased: false } attack || !attack.SupportsSelfAttack(zombie))
            return;

        attack.target = zombie;
        // No explicit attack is started for in-flight biters, for contact attackers, or while
        // landing; their states are left to run on their own.
        if (!zombie.CanBiteInFlight && !attack.UsesContactSelfAttack(zombie) && !IsLanding(zombie.CurrentStateHandle?.StableId))
            zombie.Attack();
    }

    public override bool Step(double delta)
    {
        if (!CanApply(character) || character is not TowerDefenseZombie zombie) return true;
        // Clamped, so currentTime never exceeds time.
        currentTime = Mathf.Min(time, currentTime + delta);
        UpdatePlayback(zombie);
        // Returning true ends the buff, either when time has elapsed or when the zombie no longer
        // qualifies.
        return currentTime >= time || !CanApply(zombie);
    }

    public override void StepReadOnlyClient(double delta)
    {
        if (character is TowerDefenseZombie zombie)
            UpdatePlayback(zombie);
    }

    private void UpdatePlayback(TowerDefenseZombie zombie)
    {
        var state = zombie.CurrentStateHandle?.StableId;
        if (IsLanding(state)) return;

        var attack = zombie.attackComponent;
        if (attack is { IsReleased: false } && attack.SupportsSelfAttack(zombie))
        {
            // Contact attackers keep playing only while walking and before their hit lands; others
            // keep playing only in an attack or fly-attack state.
            var keep = attack.UsesContactSelfAttack(zombie)
                ? state == "zombie.walk" && !contactHitApplied
                : state == "zombie.attack" || (zombie.CanBiteInFlight && state?.EndsWith(".fly_attack", StringComparison.Ordinal) == true);
            if (keep) return;
        }

        // Any other state is frozen by setting the time scale to zero.
        zombie.timeScale = 0;
    }

    private static bool IsLanding(string state) => state?.EndsWith(".pop", StringComparison.Ordinal) == true;

    public override void Exit()
    {
        // The target is cleared only if it still points at this zombie, so a target set elsewhere
        // is left alone.
        if (character is TowerDefenseZombie zombie &&
            zombie.attackComponent is { IsReleased: false } attack && ReferenceEquals(attack.target, zombie))
            attack.target = null;
    }

    public override void Refresh(TowerDefenseCharacterBuffConfig config)
    {
        if (config is not TowerDefenseCharacterBuffSelfAttack selfAttack) return;
        // The remaining time becomes the larger of what was left and the new duration. For
        // example, with time 5, currentTime 3 and a new time 4, the result is max(2, 4) = 4
        // seconds from zero.
        time = Mathf.Max(time - currentTime, selfAttack.time);
        currentTime = 0;
    }
}
