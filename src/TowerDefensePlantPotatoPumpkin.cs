/*
 * Models a plant that starts hollow, grows to normal height when its grow-up component fires, and
 * then explodes once on contact. The grow handler is subscribed in _Ready, subscribed again on
 * re-entering the tree, and removed on exit. The grown and exploded flags go into one dictionary,
 * which serves both saves and network sync. A client triggers the explosion itself only when a
 * later network update switches the exploded flag on.
 */
using Godot;
using System.Collections.Generic;
#nullable enable

[Tool]
public partial class TowerDefensePlantPotatoPumpkin : TowerDefensePlant
{
    private GrowUpComponent _growUpComponent;
    private ExplodeComponent _explodeComponent;
    private AttackComponent _attackComponent;
    private bool _grown;
    private bool _contactExploded;
    private bool _receivedNetworkState;
    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint())
        {
            return;
        }

        _growUpComponent = componentManager.GetRuntime<GrowUpComponent>();
        _explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
        _attackComponent = componentManager.GetRuntime<AttackComponent>();
        if (_growUpComponent is not null && !_growUpComponent.IsReleased)
        {
            _growUpComponent.OnGrow += Grow;
        }
    }

    public override void _EnterTree()
    {
        base._EnterTree();
        // IsNodeReady skips the first entry, because _Ready subscribes then; this restores the
        // handler that _ExitTree removed when the node left the tree.
        if (IsNodeReady() && !Engine.IsEditorHint() && _growUpComponent is not null && !_growUpComponent.IsReleased)
        {
            _growUpComponent.OnGrow += Grow;
        }
    }

    public override void _ExitTree()
    {
        if (_growUpComponent is not null && !_growUpComponent.IsReleased)
        {
            _growUpComponent.OnGrow -= Grow;
        }

        base._ExitTree();
    }
    
    private void Grow(int reach)
    {
        _grown = true;
        instance.height = TowerDefenseEnum.CHARACTER_HEIGHT.NORMAL;
        idleAnimeClip = "Idle";
        // When state is being restored, the plant goes straight to the looping Idle clip instead
        // of replaying Rise.
        if (_growUpComponent.IsApplyingRestoredState)
        {
            sprite.SetAnimation("Idle", true, 0);
            return;
        }

        sprite.SetAnimation("Rise", false, 0);
        sprite.AddAnimation("Idle", loop: true);
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        // Only the side with gameplay authority runs the contact check, and _contactExploded
        // limits the explosion to one.
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || !_grown || _contactExploded)
        {
            return;
        }

        if (_attackComponent is not null && !_attackComponent.IsReleased && _attackComponent.CanAttackOnContact())
        {
            _contactExploded = true;
            _explodeComponent?.Explode();
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["grown"] = _grown,
            ["contactExploded"] = _contactExploded,
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys read as false, so an empty dictionary gives an ungrown, hollow plant.
        _grown = data.GetValueOrDefault("grown", false).AsBool();
        _contactExploded = data.GetValueOrDefault("contactExploded", false).AsBool();
        idleAnimeClip = _grown ? "Idle" : "Ready";
        instance.height = _grown
            ? TowerDefenseEnum.CHARACTER_HEIGHT.NORMAL
            : TowerDefenseEnum.CHARACTER_HEIGHT.HOLLOW;
    }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        return ExportVariantSave();
    }

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        // This is computed before the import, because ImportVariantSave overwrites
        // _contactExploded. The first received state is only recorded, so a plant that had already
        // exploded does not explode again.
        bool shouldForwardExplosion = _receivedNetworkState
            && !_contactExploded
            && data.GetValueOrDefault("contactExploded", false).AsBool();
        ImportVariantSave(data);
        _receivedNetworkState = true;
        if (shouldForwardExplosion && !TowerDefenseManager.HasGameplayAuthority)
        {
            _explodeComponent?.Explode();
        }
    }

    public override int GetNetworkSpecialStateRevision()
    {
        // Packs the flags as grown 1 and exploded 2, so both set gives 3 and any flag change
        // yields a new revision.
        return (_grown ? 1 : 0) | (_contactExploded ? 2 : 0);
    }
}
