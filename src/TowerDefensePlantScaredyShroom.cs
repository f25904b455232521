/*
 * Zombie intimidation for a plant that becomes brave through the power-shroom form, which can be
 * set in the inspector, by network spawn data or from a save. Each BatchUpdate while brave finds
 * zombies in the one-cell window around the plant and shows a ghost on them. When the authority's
 * timer reaches 1.5 it hurts those zombies and applies fear. The exported fire settings are kept
 * in backing fields and pushed into the fire component once it exists, and ExportVariantSave and
 * ImportVariantSave carry them and the bravery state.
 */
using Godot;
using System.Collections.Generic;

[Tool]
public partial class TowerDefensePlantScaredyShroom : TowerDefensePlant, INetworkSpawnStateReceiver
{
    private FireComponent _fireComponent;
    private ScaredComponent _scaredComponent;
    /// <summary>
    /// Cooldown accumulator clamped to 1.5; reaching 1.5 allows a strike, and a landed strike
    /// resets it to 0.
    /// </summary>
    private double _intimidationTime = 0;
    /// <summary>
    /// Null means not brave, since isBrave is derived from this; when brave it holds the zombies to
    /// strike this frame and is emptied at the end of BatchUpdate.
    /// </summary>
    private List<TowerDefenseZombie> _intimidationTargets;
    /// <summary>
    /// Zombies currently showing a ghost; swapped each frame with _nextIntimidationTargets so the
    /// two sets act as a double buffer.
    /// </summary>
    private HashSet<TowerDefenseZombie> _shownIntimidationTargets;
    private HashSet<TowerDefenseZombie> _nextIntimidationTargets;

    [Export]
    public bool powerShroomForm = false;
    internal bool isBrave => _intimidationTargets != null;

    internal void ApplyPowerShroomForm()
    {
        SetBrave(true);
    }

    private void SetBrave(bool brave)
    {
        // The guard keeps a repeated call from either source from resetting the timer or
        // rebuilding the lists.
        if (isBrave == brave) return;
        if (brave)
        {
            _intimidationTargets = new List<TowerDefenseZombie>();
            _shownIntimidationTargets = new HashSet<TowerDefenseZombie>();
            _nextIntimidationTargets = new HashSet<TowerDefenseZombie>();
        }
        else
        {
            // Ghosts are removed before the list is dropped; the two hash sets stay allocated.
            ClearIntimidationVisuals();
            _intimidationTargets = null;
        }
        _intimidationTime = 0;
        ApplyBravery();
    }

    private double _fireInterval = 1.5;
    [Export]
    public double fireInterval
    {
        get => _fireInterval;
        set
        {
            _fireInterval = value;
            // Before the node is ready only the backing field changes; _Ready reassigns the
            // property to push it through.
            if (IsNodeReady() && _fireComponent != null && _fireComponent is { IsReleased: false })
            {
                _fireComponent.fireInterval = (float)value;
            }
        }
    }

    private int _fireNum = 1;
    [Export]
    public int fireNum
    {
        get => _fireNum;
        set
        {
            _fireNum = value;
            if (IsNodeReady() && _fireComponent != null && _fireComponent is { IsReleased: false })
            {
                _fireComponent.fireNum = value;
            }
        }
    }

    private string _projectileName = "Puff";
    [Export]
    public string projectileName
    {
        get => _projectileName;
        set
        {
            _projectileName = value;
            // Edits only a live fire component whose first check entry fires a single projectile.
            if (_fireComponent is not { IsReleased: false } || _fireComponent.fireCheckList.Count <= 0 || _fireComponent.fireCheckList[0].projectile is not FireComponentProjectileSingle singleProjectileData)
            {
                return;
            }

            singleProjectileData.projectileName = value;
            var projectileConfig = TowerDefenseManager.GetProjectileConfig(value);
            if (!GodotObject.IsInstanceValid(projectileConfig) || !GodotObject.IsInstanceValid(singleProjectileData.projectileData))
            {
                return;
            }

            // Copies the fire method flags of the named projectile config and invalidates the
            // cache so the new flags are read.
            singleProjectileData.projectileData.fireMethodFlags = projectileConfig.fireMethodFlags;
            singleProjectileData.projectileData.InvalidateConfigCache();
        }
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;
        _fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
        // Reassigning pushes values set before ready, from the inspector or ImportVariantSave,
        // into the component just fetched.
        fireInterval = _fireInterval;
        fireNum = _fireNum;
        projectileName = _projectileName;
        _scaredComponent = componentManager.GetRuntime<ScaredComponent>();
        if (_scaredComponent == null)
        {
            GD.PushError("ScaredyShroom is missing its Scared resource runtime.");
        }
        if (powerShroomForm)
        {
            ApplyPowerShroomForm();
        }
        // Bravery set before ready left ApplyBravery without a fire component, and SetBrave will
        // not run again once brave, so it is applied here.
        if (isBrave)
        {
            ApplyBravery();
        }
    }

    private void ApplyBravery()
    {
        if (!GodotObject.IsInstanceValid(sprite) || _fireComponent == null || _fireComponent.IsReleased) return;
        sprite.SetFliter("Ghost", isBrave);
        // Goes through the projectileName setter, so the projectile's fire flags follow the swap.
        projectileName = isBrave ? "BravePuff" : "Puff";
    }

    void INetworkSpawnStateReceiver.ImportNetworkSpawnState(Godot.Collections.Dictionary data)
    {
        if (data.GetValueOrDefault(TowerDefensePlantPowerShroom.FormSpawnKey, false).AsBool())
        {
            ApplyPowerShroomForm();
        }
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (!isBrave) return;
        if (!CanRunAbility())
        {
            // Ghosts are removed while the ability cannot run, but the timer keeps its value.
            ClearIntimidationVisuals();
            return;
        }
        bool gameplayAuthority = TowerDefenseManager.HasGameplayAuthority;

        if (gameplayAuthority)
        {
            // Only the gameplay authority advances the timer, scaled by the time scale. At delta
            // 0.016 and scale 1 it reaches 1.5 after about 94 frames.
            _intimidationTime = Mathf.Min(1.5, _intimidationTime + delta * GetTimerTimeScale(false));
        }

        var stateId = _scaredComponent?.StateMachine?.CurrentStateHandle?.StableId;
        // Acts only in the two scared states named here; any other state, a null state or a
        // missing registry clears the ghosts.
        if (stateId is not "scared.down" and not "scared.scared_idle" || !GodotObject.IsInstanceValid(TowerDefenseManager.Instance.characterRegistry))
        {
            ClearIntimidationVisuals();
            return;
        }

        // Peers without authority still show ghosts but never strike.
        bool canTrigger = gameplayAuthority && _intimidationTime >= 1.5;

        // 扫描目标并生成虚影
        var targets = TowerDefenseManager.Instance.characterRegistry.GetCharactersForGridWindowList(this.gridPos.X, this.gridPos.Y, 1, 1, false);
        foreach (var ch in targets)
        {
            if (ch is not TowerDefenseZombie z || !CanIntimidate(z))
            {
                continue;
            }

            // Add returns false for a zombie listed twice, and a zombie already shown last frame
            // keeps its existing ghost, so each zombie gets one ghost.
            if (_nextIntimidationTargets.Add(z) && !_shownIntimidationTargets.Contains(z))
            {
                z.AddIntimidationGhost();
            }

            if (canTrigger) _intimidationTargets.Add(z);
        }

        // 移除离开视线的
        foreach (var z in _shownIntimidationTargets)
        {
            // Zombies shown last frame but missing from this frame's set lose their ghost.
            if (GodotObject.IsInstanceValid(z) && !_nextIntimidationTargets.Contains(z)) z.RemoveIntimidationGhost();
        }
        (_nextIntimidationTargets, _shownIntimidationTargets) = (_shownIntimidationTargets, _nextIntimidationTargets);
        _nextIntimidationTargets.Clear();

        // 触发恐惧
        foreach (var z in _intimidationTargets)
        {
            // Checked again before each hit; if none lands the timer stays at 1.5 and the strike
            // is retried next frame.
            if (CanIntimidate(z))
            {
                z.Hurt(20, true, default(Vector2), true, -1);
                TowerDefenseCharacterBuffFear.Apply(z, 3, 0.05f);
                _intimidationTime = 0;
            }
        }
        _intimidationTargets.Clear();
    }

    private bool CanIntimidate(TowerDefenseZombie target)
    {
        return GodotObject.IsInstanceValid(target)
               && !target.IsDie()
               && !target.nearDie
               && !target.isDestroy
               && target.IsHitBoxEnabled
               && !target.instance.invincible
               && target.instance.canBeCollection
               && CanTarget(target);
    }

    private void ClearIntimidationVisuals()
    {
        // Null until the plant first becomes brave.
        if (_shownIntimidationTargets == null) return;
        foreach (var z in _shownIntimidationTargets)
        {
            if (GodotObject.IsInstanceValid(z)) z.RemoveIntimidationGhost();
        }
        _shownIntimidationTargets.Clear();
    }

    public override void _ExitTree()
    {
        // Ghosts live on the zombies, so they are removed when this plant leaves the tree.
        ClearIntimidationVisuals();
        base._ExitTree();
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["fireNum"] = fireNum,
            ["projectileName"] = projectileName,
            ["fireInterval"] = fireInterval,
            ["isBrave"] = isBrave,
            ["intimidationTime"] = _intimidationTime,
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // A missing key falls back to the same default as the field initializer.
        fireNum = data.ContainsKey("fireNum") ? data["fireNum"].AsInt32() : 1;
        projectileName = data.ContainsKey("projectileName") ? data["projectileName"].AsString() : "Puff";
        fireInterval = data.ContainsKey("fireInterval") ? data["fireInterval"].AsDouble() : 1.5;
        if (data.TryGetValue("isBrave", out var brave))
        {
            // Without an isBrave key the current bravery is kept; SetBrave resets the timer, so
            // the saved time is restored after it.
            SetBrave(brave.AsBool());
        }
        _intimidationTime = data.GetValueOrDefault("intimidationTime", 0.0).AsDouble();
    }
}
