/*
 * Plant that, on its explode component's OnExplode, spawns a cherry-pea projectile effect under
 * characterNode at its logical position, initialized with its grid position, camp, collision flags
 * and ground height. Both scenes load lazily on first use and are cached in static fields shared
 * by all instances. When currentCustom contains Custom0, the component's explode effect is
 * replaced with the pea-bomb explosion scene.
 */
using System;
using Godot;

[Tool]
[GlobalClass]
public partial class TowerDefensePlantCherryPea : TowerDefensePlant
{
    static PackedScene _TOWER_DEFENSE_PROJECTILE_EFFECT_CHERRY_PEA;
    static PackedScene _PEA_BOMB_S_EXPLOSION;

    private static PackedScene TOWER_DEFENSE_PROJECTILE_EFFECT_CHERRY_PEA => _TOWER_DEFENSE_PROJECTILE_EFFECT_CHERRY_PEA 
        ??= GD.Load<PackedScene>("uid://c4cl6w0kg0pup");

    private static PackedScene PEA_BOMB_S_EXPLOSION =>
        _PEA_BOMB_S_EXPLOSION ??= GD.Load<PackedScene>("uid://esp31duw2h25");
    
    ExplodeComponent _explodeComponent;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        // Must follow the lookup: BindBattlefieldAbilities subscribes only when _explodeComponent
        // is non-null and unreleased.
        BindBattlefieldAbilities();
        if (currentCustom.Contains("Custom0"))
        {
            _explodeComponent.explodeEffect = PEA_BOMB_S_EXPLOSION;
        }
    }

    protected override void BindBattlefieldAbilities()
    {
        if (_explodeComponent is { IsReleased: false })
        {
            _explodeComponent.OnExplode += Explode;
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        if (_explodeComponent is { IsReleased: false })
        {
            _explodeComponent.OnExplode -= Explode;
        }
    }

    public void Explode()
    {
        var cherryPea = TOWER_DEFENSE_PROJECTILE_EFFECT_CHERRY_PEA.Instantiate<TowerDefenseProjectileEffectBase>();
        cherryPea.Init(
            gridPos,
            camp,
            config.collisionFlags,
            null,
            groundHeight);
        cherryPea.GlobalPosition = GetLogicalGlobalPosition();
        // The position is set before AddChild, so the effect enters the tree already placed.
        characterNode.AddChild(cherryPea);
    }
}
