/*
 * A sea zombie that, on a timer, enters a "point" state. That state's "spawn" animation event
 * creates characters from the ZombieSnorkleTanglekelpH packet in the rows around it, and its
 * attack can copy a victim it kills. BatchUpdate counts scaled time to 15 and sets spawnNext.
 * AnimeCompleted then sends "ToPoint". The point state's handlers, hooked up in _Ready, play the
 * point clip and guard a single spawn per point. The pointing flags go into saves and network
 * state, and _restorePoint lets a restored point state skip its entry animation.
 */
using Godot;
using System;

[Tool, GlobalClass]
public partial class TowerDefenseZombieSeaDemonHP: TowerDefenseZombie
{
    // Signal connection cache.
    private StateHandle _pointStateHandle;
    /// <summary>
    /// Set once the three point-state handlers are subscribed, so they are never added twice;
    /// cleared on disconnect so a later connect can run again.
    /// </summary>
    private bool        _stateSignalsConnected = false;

    /// <summary>
    /// Scaled seconds counted toward the 15-second ability threshold; it is frozen while spawnNext
    /// is set.
    /// </summary>
    public double timer;
    public bool   spawnNext;
    public bool   isPointing = false;
    /// <summary>
    /// Marks that this point entry already spawned, so repeated "spawn" animation events add
    /// nothing more.
    /// </summary>
    private bool  _spawnedInPoint = false;
    /// <summary>
    /// Set after a save or network import that arrives mid-point, so the next PointEntered keeps
    /// the imported spawn flag and does not restart the clip.
    /// </summary>
    private bool  _restorePoint = false;

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        var data = base.ExportVariantSave();
        data["timer"] = timer;
        data["spawnNext"] = spawnNext;
        data["isPointing"] = isPointing;
        data["spawnedInPoint"] = _spawnedInPoint;
        return data;
    }

    public override bool ImportVariantSaveWhenEmpty()
    {
        return true;
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        base.ImportVariantSave(data);
        // Missing keys keep the current values, and a negative saved timer is clamped to 0.
        timer = System.Math.Max(0, data.GetValueOrDefault("timer",timer).AsDouble());
        spawnNext = data.GetValueOrDefault("spawnNext",spawnNext).AsBool();
        isPointing = data.GetValueOrDefault("isPointing",isPointing).AsBool();
        _spawnedInPoint = data.GetValueOrDefault("spawnedInPoint", false).AsBool();
        // A loaded pointing state is treated as a restore rather than a fresh point.
        _restorePoint = isPointing;
    }



	private void ConnectStateSignals()
	{
		// Only _Ready calls this, so a state machine that is not initialized at that moment leaves
		// the handlers unconnected.
		if (_stateSignalsConnected || StateMachine?.IsInitialized != true)
		{
			return;
		}
		_pointStateHandle = StateMachine?.GetStateById("zombie.sea_demon.point");

		if (_pointStateHandle?.IsValid != true)
		{
			return;
		}
		_pointStateHandle.Entered += PointEntered;
		_pointStateHandle.Exited += PointExited;
		_pointStateHandle.PhysicsProcessing += PointProcessing;
		_stateSignalsConnected = true;
	}

	private void DisconnectStateSignals()
	{
		if (!_stateSignalsConnected)
		{
			return;
		}

		if (_pointStateHandle != null)
		{
			_pointStateHandle.Entered -= PointEntered;
			_pointStateHandle.Exited -= PointExited;
			_pointStateHandle.PhysicsProcessing -= PointProcessing;
		}

		_pointStateHandle = null;
		_stateSignalsConnected = false;
	}

	public override void _ExitTree()
	{
		DisconnectStateSignals();
		base._ExitTree();
	}

	public override void _Ready()
	{
		base._Ready();

		if (Engine.IsEditorHint())
		{
			return;
		}

		ConnectStateSignals();
	}

	public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if(Engine.IsEditorHint())
        {
            return;
        }
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.CurrentControl) || !TowerDefenseManager.CurrentControl.isGameRunning)
        {
            return;
        }
        if (!inGame)
        {
            return;
        }
        if (!IsInsideComponentBattlefield)
        {
            return;
        }
        // Only the authority advances the timer. Crossing 15 takes one more update to set
        // spawnNext; at delta 1/60 and timeScale 1 that is about 900 updates.
        if (TowerDefenseManager.HasGameplayAuthority && !spawnNext)
        {
            if (CanRunAbility())
            {
                if (timer < 15)
                {
                    timer += delta * timeScale;
                }
                else
                {
                    spawnNext = true;
                    timer = 0;
                }
            }
        }
	}


	// State callbacks.
	public override void WalkEntered()
	{
		// Leaving water plays the out-swim clip once, queues walking, and delays ground movement
		// until the state delay passes.
		if (!inWater && (waterInteractionComponent?.outFromWater ?? false))
		{
			waterInteractionComponent.outFromWater = false;
			sprite.SetAnimation(outSwimAnimeClip, false);
			sprite.AddAnimation(walkAnimeClip);
			ActivateGroundMovementAfterStateDelay(WalkStateHandle);
			return;
		}
		base.WalkEntered();
	}

	public override void DieEntered()
	{
		base.DieEntered();
		if (!PreserveCurrentPoseForAsh)
		{
			// Shifts the death sprite unless the current pose is kept for the ash effect.
			sprite.offset = new Vector2(-50,-80);
		}
	}

    public void PointEntered()
	{
		isPointing = true;
		// Ground movement stops for the whole point state.
		groundMoveComponent?.SetAlive(false);
        if (_restorePoint)
        {
            _restorePoint = false;
            return;
        }
		_spawnedInPoint = false;
		sprite.SetAnimation(inWater ? "SwimPoint" : "Point", false);
    }

	public void PointProcessing(double delta)
	{
		// Keeps the point clip's speed in step with slow or fast effects.
		sprite.timeScale = timeScale;
	}

	public void PointExited()
	{
		isPointing = false;
		_restorePoint = false;
	}

	public override void AnimeCompleted(string clip)
	{
		base.AnimeCompleted(clip);
		if (TowerDefenseManager.HasGameplayAuthority)
		{
			// A rejected "ToPoint" leaves spawnNext set, so it is retried when the next clip
			// completes. An accepted one returns before the Point clip check below.
			if (!die && !nearDie && spawnNext && !isPointing && SendStateEvent("ToPoint"))
			{
				spawnNext = false;
				return;
			}
		}
		// Finishing either point clip ends pointing and resumes walking.
		if (clip == "Point" || clip == "SwimPoint")
        {
			isPointing = false;
			Walk();
		}

	}
    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        switch(command)
		{
            case "attack":
				AttackAndCopy();
				break;
            case "spawn":
                if (isPointing && !_spawnedInPoint)
                {
                    _spawnedInPoint = true;
					SpawnSnorkle();
                }
				break;
		}
    }

	public void SpawnSnorkle()
	{
		if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || !IsInsidePlantingArea)
		{
			return;
		}
        var config = TowerDefenseManager.GetPacketConfig("ZombieSnorkleTanglekelpH");
		var gridNum = TowerDefenseManager.Instance.GetMapGridNum();
		var sourceCamp = camp;
		// Every spawn uses this zombie's X position and the Y of its own map line.
		var destination = GetLogicalGlobalPosition().X;
		// Rows run from gridPos.Y-1 to gridPos.Y+1, clamped to 1..gridNum.Y. For example, row 1 on
		// a 5-row map gives rows 1 and 2, so only two spawns.
		for (int row = Math.Max(1, gridPos.Y - 1); row <= Math.Min(gridNum.Y, gridPos.Y + 1); row++)
		{
			var grid = new Vector2I(gridPos.X, row);
			var pos = new Vector2(destination, (float)TowerDefenseManager.GetMapLineY(row));
			var snorkle = config.Create(pos, grid, 0, default, this);
			if (!GodotObject.IsInstanceValid(snorkle))
			{
				continue;
			}

			// The spawn is added to the tree before the camp check, because that check may
			// hypnotize or destroy it.
			TowerDefenseManager.GetCharacterNode().AddChild(snorkle);
			if (!MatchSpawnCamp(snorkle, sourceCamp))
			{
				snorkle.Destroy();
				continue;
			}
			// The spawn inherits hitpoint scale, transform scale and invisibility, then rises from
			// height 150 over 1.5 seconds.
			snorkle.instance.hitpointScale = instance.hitpointScale;
			snorkle.transformPoint.Scale = transformPoint.Scale;
			snorkle.invisible = invisible;
			snorkle.Rise(duration:1.5,startHeight:150,invisible:true, attackReady:true);
		}
	}

	private void AttackAndCopy()
	{
		if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility())
		{
			return;
		}

		// Target data is captured before AttackExecute, which may kill or destroy the target.
		var target = attackComponent.target;
		var canCopy = CanCopyVictim(target);
		var packetConfig = canCopy ? (target.packet ?? TowerDefenseManager.GetPacketConfig(target.config.name)) : null;
		var position = canCopy ? target.GetLogicalGlobalPosition() : Vector2.Zero;
		var grid = canCopy ? target.gridPos : Vector2I.Zero;
		var sourceCamp = camp;

        attackComponent.AttackExecute(((TowerDefenseZombieConfig)config).smashAttack);
		// A copy is made only if the hit left the victim dead, destroyed or at zero hitpoints.
		if (!canCopy || packetConfig == null || !GodotObject.IsInstanceValid(target) ||
			(!target.die && !target.isDestroy && target.instance.hitpoints > 0))
		{
			return;
		}

		// Defer Character creation so Godot can safely add it to the scene.
		Callable.From(() =>
		{
			// The deferred call runs later, and by then this zombie may have been freed or removed
			// from the tree.
			if (!GodotObject.IsInstanceValid(this) || !IsInsideTree())
			{
				return;
			}

			TowerDefenseCharacter copy;
			if (packetConfig.characterConfig is TowerDefensePlantConfig)
			{
				// Plants are placed through Plant at the grid, hidden and small. Their exact
				// position and camp are applied in a second deferred call.
				copy = packetConfig.Plant(grid, visible:false, attackReady:true, isSmall:true, externalCall:this);
				if (GodotObject.IsInstanceValid(copy))
				{
					Callable.From(() =>
					{
						if (!GodotObject.IsInstanceValid(copy))
						{
							return;
						}

						copy.SetLogicalGlobalPosition(position);
						if (!MatchSpawnCamp(copy, sourceCamp))
						{
							copy.Destroy();
							return;
						}
						copy.shadowComponent?.Init();
					}).CallDeferred();
					return;
				}
			}
			else
			{
				// Other characters are created at the victim's position and added to the character
				// node manually.
				copy = packetConfig.Create(position, grid, 0, default, this);
				if (!GodotObject.IsInstanceValid(copy))
				{
					return;
				}
				TowerDefenseManager.GetCharacterNode().AddChild(copy);
				if (!MatchSpawnCamp(copy, sourceCamp))
				{
					copy.Destroy();
					return;
				}
			}
		}).CallDeferred();
	}

	/// <summary>
	/// Bosses, bowling plants, hypnosis-immune targets and targets already dying or destroyed
	/// cannot be copied.
	/// </summary>
	private bool CanCopyVictim(TowerDefenseCharacter target)
	{
		return GodotObject.IsInstanceValid(target) &&
			(target is TowerDefensePlant || target is TowerDefenseZombie) &&
			!target.die && !target.nearDie && !target.isDestroy &&
			!TowerDefenseCharacterBuffHypnoses.IsImmune(target) &&
			target.instance.hitpoints > 0 &&
			target.instance.zombiePhysique != TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS &&
			target is not TowerDefensePlantBowlingBase &&
			CanTarget(target);
	}

	/// <summary>
	/// Returns true if the character already shares the source camp or was hypnotized into it. It
	/// returns false for immune characters, which callers then destroy.
	/// </summary>
	private static bool MatchSpawnCamp(TowerDefenseCharacter character, TowerDefenseEnum.CHARACTER_CAMP sourceCamp)
	{
		if (character.camp == sourceCamp)
		{
			return true;
		}
		if (TowerDefenseCharacterBuffHypnoses.IsImmune(character))
		{
			return false;
		}
		character.Hypnoses();
		return true;
	}
    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
		// Only the pointing flags are sent; timer and spawnNext stay with the authority.
		return new Godot.Collections.Dictionary()
		{
			["isPointing"] = isPointing,
			["spawnedInPoint"] = _spawnedInPoint
		};
    }
    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
		isPointing = data.GetValueOrDefault("isPointing", false).AsBool();
		_spawnedInPoint = data.GetValueOrDefault("spawnedInPoint", false).AsBool();
		// A restore is flagged only if the point state is not already active, since an active
		// state will not run PointEntered again.
		_restorePoint = isPointing && !(_pointStateHandle?.IsActive ?? false);
    }
}
