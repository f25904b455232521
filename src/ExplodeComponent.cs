using System;
using Godot;
using Godot.Collections;

/// <summary>
/// Blows its character up: explodeTime after it is planted (in I, Zombie levels with checkIZM,
/// only once an enemy is in reach) or when Explode is called, it runs explodeEvent on everything
/// in the blast, shows the blast and leaves a crater if asked; then the character is gone.
/// </summary>
public class ExplodeComponent : CharacterComponentRuntime
{
    public Array<TowerDefenseCharacterEventBase> explodeEvent = new();
    public PackedScene explodeEffect;
    public bool checkIZM = true;
    public bool craterCreateUse;
    private double _time;
    private bool _exploded;

    // Before the blast hits (a bomb firing its spikes), and after it.
    public event Action OnExplodeStart;
    public event Action OnExplode;

    private ExplodeComponentDefinition Definition => ComponentDefinition as ExplodeComponentDefinition;

    protected override void OnBound()
    {
        var definition = Definition;
        if (definition == null)
            return;
        // A copy: characters change their own blast's events.
        explodeEvent = definition.explodeEvent.Duplicate(true);
        explodeEffect = definition.explodeEffect;
        checkIZM = definition.checkIZM;
        craterCreateUse = definition.craterCreateUse;
    }

    private Rect2 BlastRect()
    {
        Vector2 half = (Definition?.explodeRange ?? new Vector2(1.5f, 1.5f)) * TowerDefenseManager.Instance.GetMapGridSize();
        return new Rect2(Owner.GetLogicalGlobalPosition() - half, half * 2);
    }

    protected override void OnPhysicsProcess(double delta)
    {
        var definition = Definition;
        var manager = TowerDefenseManager.Instance;
        if (_exploded || definition == null || definition.explodeTime < 0 || !TowerDefenseManager.HasGameplayAuthority
            || !GodotObject.IsInstanceValid(manager))
            return;
        if (checkIZM && manager.IsIZMMode() && !manager.GetCharacterHasTargetFromRect(Owner, BlastRect(), definition.rowOnly))
            return;
        _time += delta;
        if (_time >= definition.explodeTime)
            Explode();
    }

    public void Explode()
    {
        if (Blast())
            Owner.Destroy(true);
    }

    /// <summary>The blast of a character that is dying anyway: it is not destroyed here.</summary>
    public void TriggerDeathExplosion() => Blast();

    private bool Blast()
    {
        var manager = TowerDefenseManager.Instance;
        if (_exploded || IsReleased || !GodotObject.IsInstanceValid(manager))
            return false;
        _exploded = true;
        var definition = Definition;
        Vector2 position = Owner.GetLogicalGlobalPosition();
        OnExplodeStart?.Invoke();
        if (TowerDefenseManager.HasGameplayAuthority)
        {
            TowerDefenseExplode.CreateExplode(position, definition?.explodeRange ?? new Vector2(1.5f, 1.5f), explodeEvent,
                new Array<TowerDefenseCharacter> { Owner }, Owner.camp, line: definition?.rowOnly == true ? Owner.gridPos.Y : -1);
            if (craterCreateUse)
                Owner.CraterCreate(true, definition?.craterName ?? "CraterDayGround");
        }
        if (!string.IsNullOrEmpty(definition?.explodeAudio))
            AudioManager.Instance?.AudioPlay(definition.explodeAudio, AudioManagerEnum.TYPE.SFX);
        CreateEffect(explodeEffect, position);
        OnExplode?.Invoke();
        return true;
    }

    /// <summary>The burst of particles (a gift box opening) without a blast.</summary>
    public void CreateParticlesEffect() => CreateEffect(Definition?.particlesEffect, Owner.GetLogicalGlobalPosition());

    private void CreateEffect(PackedScene scene, Vector2 position)
    {
        Node2D characterNode = TowerDefenseManager.GetCharacterNode();
        if (scene == null || !GodotObject.IsInstanceValid(characterNode)
            || TowerDefenseManager.TryCreateEffectSceneOnceFast(scene, characterNode, Owner.gridPos, position))
            return;
        var particles = TowerDefenseManager.CreateEffectParticlesOnce(scene, Owner.gridPos);
        particles.GlobalPosition = position;
        characterNode.AddChild(particles);
    }
}
