using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Finds what its character attacks in its check areas and deals the attack: OnAttack rings each
/// attackInterval while a target is there (the character plays its clip and calls
/// AttackEventExecute), and zombies bite or smash their target through the Attack*/Smash* calls.
/// </summary>
public class AttackComponent : CharacterComponentRuntime
{
    public TowerDefenseCharacter target;
    public double attackInterval = 1.0;
    public event Action OnAttack;

    private readonly List<Rect2> _areas = new();
    private readonly List<bool> _areaEnabled = new();
    private Vector2I? _gridRadius;
    private double _cooldown;

    private AttackComponentDefinition Definition => ComponentDefinition as AttackComponentDefinition;

    protected override void OnBound()
    {
        var definition = Definition;
        if (definition == null)
            return;
        attackInterval = definition.attackInterval;
        foreach (var area in definition.checkAreas)
        {
            _areas.Add(area);
            _areaEnabled.Add(true);
        }
    }

    /// <summary>Sets the X length of one check area, e.g. a fume reaching six cells.</summary>
    public void SetCheckAreaSegmentLengthX(int index, float length)
    {
        if (index < 0 || index >= _areas.Count)
            return;
        var area = _areas[index];
        _areas[index] = new Rect2(area.Position, new Vector2(length, area.Size.Y));
    }

    public void SetCheckAreaShapeEnabled(int index, bool enabled)
    {
        if (index >= 0 && index < _areaEnabled.Count)
            _areaEnabled[index] = enabled;
    }

    /// <summary>Checks the cells within radius around the character instead of the areas.</summary>
    public void SetCheckAreaGridRadius(Vector2I radius) => _gridRadius = radius;

    // The enabled check areas in world space: local to the body, so they turn with it.
    private IEnumerable<Rect2> WorldAreas()
    {
        var manager = TowerDefenseManager.Instance;
        if (_gridRadius is Vector2I radius)
        {
            Vector2 half = manager.GetMapGridSize() * (new Vector2(radius.X, radius.Y) + new Vector2(0.5f, 0.5f));
            yield return new Rect2(manager.GetMapCellPosCenter(Owner.gridPos) - half, half * 2);
            yield break;
        }
        Transform2D transform = GodotObject.IsInstanceValid(Owner.transformPoint) ? Owner.transformPoint.GlobalTransform : Owner.GlobalTransform;
        for (int i = 0; i < _areas.Count; i++)
        {
            if (_areaEnabled[i])
                yield return (transform * _areas[i]).Abs();
        }
    }

    private bool CheckLine => _gridRadius == null && (Definition?.checkLine ?? true);

    /// <summary>Every target in the enabled check areas, each once.</summary>
    public List<TowerDefenseCharacter> GetTargets()
    {
        var targets = new List<TowerDefenseCharacter>();
        var manager = TowerDefenseManager.Instance;
        if (!GodotObject.IsInstanceValid(manager))
            return targets;
        foreach (var area in WorldAreas())
        {
            foreach (var found in manager.GetCharacterTargetFromRectList(Owner, area, CheckLine))
            {
                if (!targets.Contains(found))
                    targets.Add(found);
            }
        }
        return targets;
    }

    private TowerDefenseCharacter FindTarget()
    {
        // The nearest target along the row.
        TowerDefenseCharacter nearest = null;
        float best = float.MaxValue;
        foreach (var candidate in GetTargets())
        {
            float distance = Mathf.Abs(candidate.GetLogicalGlobalPosition().X - Owner.GetLogicalGlobalPosition().X);
            if (distance < best)
            {
                best = distance;
                nearest = candidate;
            }
        }
        return nearest;
    }

    // A self attack (SelfAttack buff) keeps its target until the buff clears it.
    private bool IsSelfTarget => ReferenceEquals(target, Owner);

    public bool HasAttackGridTargetCandidates() => Alive && GetTargets().Count > 0;

    /// <summary>Looks for a target now; true when there is one to attack.</summary>
    public bool CanAttack()
    {
        if (!Alive || IsReleased)
            return false;
        if (!IsSelfTarget)
            target = FindTarget();
        return GodotObject.IsInstanceValid(target);
    }

    /// <summary>Whether a target touches the character's own body.</summary>
    public bool CanAttackOnContact()
    {
        if (!Alive || IsReleased || !GodotObject.IsInstanceValid(TowerDefenseManager.Instance))
            return false;
        if (IsSelfTarget)
            return true;
        var body = Owner.WorldHitRect;
        target = null;
        foreach (var candidate in TowerDefenseManager.Instance.GetCharacterTargetFromRectList(Owner, body, Definition?.checkLine ?? true))
        {
            target = candidate;
            break;
        }
        return target != null;
    }

    public bool IsCurrentTargetReachable(TowerDefenseCharacter character)
        => GodotObject.IsInstanceValid(character) && !character.IsDie() && !character.isDestroy
           && (Owner.WorldHitRect.Intersects(character.WorldHitRect, true) || GetTargets().Contains(character));

    /// <summary>Runs the attack events on every target in the check areas.</summary>
    public void AttackEventExecute()
    {
        var definition = Definition;
        if (definition == null)
            return;
        Vector2 position = Owner.GetLogicalGlobalPosition();
        foreach (var character in GetTargets())
        {
            foreach (var attackEvent in definition.eventList)
                attackEvent?.Execute(position, character);
        }
    }

    /// <summary>One bite of num on the target.</summary>
    public void AttackExecute(double num)
    {
        if (GodotObject.IsInstanceValid(target) && !target.isDestroy)
            target.AttackDeal(Owner, "Eat", num);
    }

    /// <summary>A continuous bite: dps damage per second over delta.</summary>
    public void AttackDpsExecute(double delta, double dps)
    {
        if (!GodotObject.IsInstanceValid(target) || target.isDestroy)
            return;
        target.AttackDealDps(Owner, "Eat", dps, delta);
        var definition = Definition;
        if (definition == null)
            return;
        foreach (var attackEvent in definition.eventList)
            attackEvent?.ExecuteDps(Owner.GetLogicalGlobalPosition(), target, delta);
    }

    public void SmashAttack(double num)
    {
        if (GodotObject.IsInstanceValid(target) && !target.isDestroy)
            target.AttackDeal(Owner, "Smash", num);
    }

    public void SmashCurrentTarget(double num)
    {
        if (IsCurrentTargetReachable(target))
            SmashAttack(num);
    }

    /// <summary>Smashes everything in the target's cell (a plant and what it stands on).</summary>
    public void SmashAttackCell(double num)
    {
        var cell = GetContactCell(target);
        if (cell == null)
        {
            SmashAttack(num);
            return;
        }
        foreach (var character in cell.GetCharacterList().ToArray())
        {
            if (character.camp != Owner.camp && !character.IsDie())
                character.AttackDeal(Owner, "Smash", num);
        }
    }

    public TowerDefenseCellInstance GetContactCell(TowerDefenseCharacter character)
    {
        if (!GodotObject.IsInstanceValid(character))
            return null;
        return character.cell ?? TowerDefenseManager.GetMapCell(character.gridPos);
    }

    /// <summary>A spike plant (spikeweed) in the contact cell, which vehicles meet first.</summary>
    public TowerDefenseCharacter GetContactSpike(TowerDefenseCharacter character)
    {
        var cell = GetContactCell(character);
        if (cell == null)
            return null;
        foreach (var candidate in cell.GetCharacterList())
        {
            if (candidate.camp != Owner.camp && !candidate.IsDie() && candidate.instance != null
                && (candidate.instance.physiqueTypeFlags & (int)TowerDefenseEnum.CHARACTER_PHYSIQUE_TYPE.SPIKE) != 0)
                return candidate;
        }
        return null;
    }

    public void HurtContactSpike(TowerDefenseCharacter spike, double num)
    {
        if (GodotObject.IsInstanceValid(spike) && !spike.isDestroy)
            spike.Hurt(num, true, default, true, num);
    }

    public bool SupportsSelfAttack(TowerDefenseZombie zombie) => ReferenceEquals(zombie, Owner) && (Definition?.selfAttack ?? true);

    public bool UsesContactSelfAttack(TowerDefenseZombie zombie) => ReferenceEquals(zombie, Owner) && (Definition?.contactAttack ?? false);

    protected override void OnPhysicsProcess(double delta)
    {
        _cooldown = Math.Max(0, _cooldown - delta);
        if (OnAttack == null || _cooldown > 0 || Owner.IsSleep() || !CanAttack())
            return;
        _cooldown = attackInterval;
        OnAttack.Invoke();
    }
}
