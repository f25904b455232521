/*
 * Shows one of three bullet layers on the plant's sprite to match the projectile about to be
 * fired, then restores the default layer when firing ends; the handlers are bound to the fire
 * component at ready and detached on exit.
 */
using Godot;
using Godot.Collections;
using System;

[Tool]
public partial class TowerDefensePlantHypnoPult : TowerDefensePlant
{
    FireComponent fireComponent;
    /// <summary>
    /// All three layers are switched off together before a single one is switched back on.
    /// </summary>
    static Godot.Collections.Array BulletLayers = ["HypnoPult_bullet1", "HypnoPult_bullet2", "HypnoPult_bullet3"];

    public override void _Ready()
    {
        base._Ready();
        // Editor and preview instances never fetch the component or attach handlers.
        if (Engine.IsEditorHint() || editorPreviewMode)
            return;
        fireComponent = componentManager.GetRuntime<FireComponent>();
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        // A null or already released component is skipped.
        if (fireComponent is not { IsReleased: false })
            return;
        fireComponent.OnConfirmProjectile += ConfirmProjectile;
        fireComponent.OnFireOver += ResetBulletLayers;
    }

    public override void _ExitTree()
    {
        // The same condition as binding, so handlers are only detached from a live component.
        if (fireComponent is { IsReleased: false })
        {
            fireComponent.OnConfirmProjectile -= ConfirmProjectile;
            fireComponent.OnFireOver -= ResetBulletLayers;
        }   
        base._ExitTree();
    }

    private void ConfirmProjectile(int projectileId, TowerDefenseProjectileCreateData projectileData)
    {
        // For example, "HypnoPultSelfAttack" selects HypnoPult_bullet3, and any unlisted name
        // falls back to HypnoPult_bullet1.
        var targetBulletLayer = projectileData.projectileName.ToString() switch
        {
            "HypnoPultHypnosis" => "HypnoPult_bullet2",
            "HypnoPultSelfAttack" => "HypnoPult_bullet3",
            _ => "HypnoPult_bullet1"
        };
        sprite.SetFliters(BulletLayers, false);
        sprite.SetFliters([targetBulletLayer], true);
    }

    private void ResetBulletLayers()
    {
        sprite.SetFliters(BulletLayers, false);
        // Layer 1 is the same fallback ConfirmProjectile uses.
        sprite.SetFliters(["HypnoPult_bullet1"], true);
    }
}
