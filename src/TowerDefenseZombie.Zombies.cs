using System;
using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;

// Members of the zombie that only the zombies call or override: the main state machine (walk,
// attack, die), water, brain contact, blocking, dropped parts and the spawn helpers.
public partial class TowerDefenseZombie
{
    private const string IdleStateId = "zombie.idle", WalkStateId = "zombie.walk", AttackStateId = "zombie.attack", DieStateId = "zombie.die";
    // Brains (the target of zombie-side levels) are characters of this config name.
    private const string BrainConfigName = "Brain";

    [Export] public string attackAnimeClip = "Eat";
    [Export] public string outSwimAnimeClip = "OutSwim";
    // The scene's own states of the main machine, one transition each as "from>event>to" (an
    // empty from is any state), or "from>event>to>parent" for a state nested in walk or attack.
    [Export] public string[] stateTransitions = [];
    // The water line drawn over a zombie standing in water.
    [Export] public Node2D waterLineSprite;

    // Scales the walk clip and the ground speed (slowed, hurried).
    public double walkSpeedScale = 1;
    // Eats its attack target as damage per second (false: the clip's attack events hit).
    public bool useAttackDps = true;
    // How it died: burnt by an explosion or crushed.
    public bool isExplode, isSmash;
    // Stops the sprite on death (a burnt body waits for its ash).
    public bool spritePause { get => IsInstanceValid(sprite) && sprite.pause; set { if (IsInstanceValid(sprite)) sprite.pause = value; } }
    // A jack ghost rides it.
    public bool hasGhost, hasSpikeball;
    public TowerDefenseZombie ghostCharacter;

    // Pull on a body in the air, and the landing it ends with.
    public double gravity = 980;
    public event Action OnLand;
    public bool isGround => ySpeed == 0 && z <= groundHeight + 0.01;

    private bool _wasInWater, _atBrain;
    private string[] _waterLineLayers = [];
    private StateHandle _groundMoveDelayState;
    private ulong _clockMovementFrame = ulong.MaxValue;

    public AttackComponent attackComponent => componentManager?.GetRuntime<AttackComponent>();
    public GroundMoveComponent groundMoveComponent => componentManager?.GetRuntime<GroundMoveComponent>();
    public WaterInteractionComponent waterInteractionComponent => componentManager?.GetRuntime<WaterInteractionComponent>();
    public GroundHeightComponent groundHeightComponent => componentManager?.GetRuntime<GroundHeightComponent>();
    // How deep it wades in water (its ground height there is the negative of it).
    public double waterHeight => (groundHeightComponent?.ComponentDefinition as GroundHeightComponentDefinition)?.waterDepth ?? 0;
    public StateHandle WalkStateHandle => StateMachine?.GetStateById(WalkStateId);

    public bool IsAttackingBrain => _atBrain && StateMachine?.CurrentState == AttackStateId;
    // A ghost that nothing can target while it is hidden.
    public virtual bool IsPhantomUntargetable => false;
    // Waking it (an apple) sets off its death replacement.
    public virtual bool WakeTriggersDeathrattle => false;
    // Jumping / flying gear it keeps while carrying a brain away.
    protected virtual bool UsesEquippedBrainRetreatMovement => false;
    // Blown back along the ground instead of out of the field.
    public virtual bool BlowBackAsGroundPhysique => false;

    public static bool IsBrainTarget(TowerDefenseCharacter character)
        => IsInstanceValid(character) && character.config?.name == BrainConfigName;

    // The ground's right edge: zombies hurry until they are past it.
    protected double groundRight => TowerDefenseManager.Instance?.GetMapGroundRight() ?? double.MaxValue;

    // A burnt body keeps its pose for the ash instead of playing its death.
    public bool PreserveCurrentPoseForAsh => isExplode;

    // Where a death replacement appears: the body's place on the ground.
    public Vector2 GetSpawnLogicalGlobalPosition() => GetLogicalGlobalPosition();

    public bool CanRunAbility() => inGame && !editorPreviewMode && !isDestroy && !IsDie() && !IsSleep() && !isRise;

    public bool CanTarget(TowerDefenseCharacter target)
        => IsValidLockOnTarget(target) && target.camp != camp && !(target is TowerDefenseZombie { IsPhantomUntargetable: true });

    public override void _Ready()
    {
        if (!CachedEditorHint && StateMachine == null)
            BuildStateMachine();
        base._Ready();
    }

    private void BuildStateMachine()
    {
        var machine = new StateMachine();
        var idle = machine.AddState(IdleStateId);
        idle.Entered += StopWalking;
        idle.Entered += IdleEntered;
        var walk = machine.AddState(WalkStateId);
        walk.Entered += WalkEntered;
        walk.PhysicsProcessing += WalkProcessing;
        var attack = machine.AddState(AttackStateId);
        attack.Entered += AttackEntered;
        attack.Exited += AttackExited;
        attack.PhysicsProcessing += AttackProcessing;
        var dying = machine.AddState(DieStateId);
        dying.Entered += DieEntered;
        dying.PhysicsProcessing += DieProcessing;
        machine.AddTransition("", "ToIdle", IdleStateId);
        machine.AddTransition("", "ToWalk", WalkStateId);
        machine.AddTransition(WalkStateId, "ToAttack", AttackStateId);
        machine.AddTransition("", "ToDie", DieStateId);
        foreach (var (state, parent) in AddSceneTransitions(machine, stateTransitions))
        {
            // A nested state keeps its parent's step (a zamboni's dash is still a walk); a state of
            // its own (a pogo, a bomb) stops the walk.
            if (parent == WalkStateId)
                state.PhysicsProcessing += WalkProcessing;
            else if (parent == AttackStateId)
                state.PhysicsProcessing += AttackProcessing;
            else
                state.Entered += StopWalking;
        }
        StateMachine = machine;
        machine.Start(IdleStateId);
    }

    /// <summary>
    /// Adds "from>event>to" transitions and returns the target states it adds, each with the parent
    /// given as "from>event>to>parent" ("" for none); malformed lines are skipped.
    /// </summary>
    public static List<(StateHandle State, string Parent)> AddSceneTransitions(StateMachine machine, string[] lines)
    {
        var added = new List<(StateHandle, string)>();
        foreach (var line in lines)
        {
            var part = line.Split('>');
            if (part.Length is < 3 or > 4 || part[1].Length == 0 || part[2].Length == 0)
                continue;
            if (part[0].Length > 0)
                machine.AddState(part[0]);
            if (machine.GetStateById(part[2]) == null)
                added.Add((machine.AddState(part[2]), part.Length == 4 ? part[3] : ""));
            machine.AddTransition(part[0], part[1], part[2]);
        }
        return added;
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        // The states count in unscaled seconds and scale by timeScale themselves.
        if (CachedEditorHint || !inGame || isDestroy)
            return;
        // The water component flips inWater; entering and leaving run once per change.
        if (inWater != _wasInWater)
        {
            _wasInWater = inWater;
            if (inWater) InWater();
            else OutWater();
        }
        StepVerticalMotion(delta * timeScale);
        if (!IsSleep())
            StateMachine?.PhysicsProcess(delta);
    }

    // A body launched upward (ySpeed set) flies under gravity until it lands on its ground height.
    private void StepVerticalMotion(double delta)
    {
        if (!IsInstanceValid(transformPoint) || ySpeed == 0)
            return;
        z -= ySpeed * delta;
        ySpeed += gravity * delta;
        if (ySpeed > 0 && z <= groundHeight)
        {
            z = groundHeight;
            ySpeed = 0;
            OnLand?.Invoke();
        }
    }

    private void StopWalking()
    {
        groundMoveComponent?.SetAlive(false);
    }

    /// <summary>Starts walking (the walk state): the subclass decides how.</summary>
    public virtual void WalkEntered()
    {
        groundMoveComponent?.SetAlive(true);
        if (IsInstanceValid(sprite) && sprite.HasClip(walkAnimeClip))
            sprite.SetAnimation(walkAnimeClip);
    }

    public virtual void WalkProcessing(double delta)
    {
        if (IsInstanceValid(sprite))
            sprite.timeScale = timeScale * walkSpeedScale;
        if (groundMoveComponent?.ComponentDefinition is GroundMoveComponentDefinition move)
            groundMoveComponent.speed = move.speed * walkSpeedScale;
        if (TowerDefenseManager.HasGameplayAuthority && !IsRemoteNetworkReplica && attackComponent is { IsReleased: false } attack && attack.CanAttack())
            SendStateEvent("ToAttack");
    }

    /// <summary>Starts attacking its attack target (the attack state).</summary>
    public void Attack()
    {
        if (!IsDie())
            SendStateEvent("ToAttack");
    }

    public virtual void AttackEntered()
    {
        groundMoveComponent?.SetAlive(false);
        if (IsInstanceValid(sprite) && sprite.HasClip(attackAnimeClip))
            sprite.SetAnimation(attackAnimeClip);
        _atBrain = IsBrainTarget(attackComponent?.target);
        if (_atBrain)
        {
            StopBrainContactMovement();
            if (!UsesEquippedBrainRetreatMovement)
                DiscardBrainJumpEquipment();
        }
    }

    public virtual void AttackExited() => _atBrain = false;

    public virtual void AttackProcessing(double delta)
    {
        if (IsInstanceValid(sprite))
            sprite.timeScale = timeScale;
        if (!TowerDefenseManager.HasGameplayAuthority || IsRemoteNetworkReplica)
            return;
        var attack = attackComponent;
        if (attack == null || attack.IsReleased || !attack.CanAttack())
        {
            if (_atBrain)
                StartBrainRetreat();
            Walk();
            return;
        }
        if (useAttackDps && !sprite.pause && config is TowerDefenseZombieConfig zombieConfig)
            attack.AttackDpsExecute(delta * timeScale, zombieConfig.attack);
    }

    /// <summary>The brain is eaten: the zombie turns round and carries it out of the field.</summary>
    private void StartBrainRetreat()
    {
        if (brainRetreating)
            return;
        brainRetreating = true;
        if (IsInstanceValid(transformPoint))
            transformPoint.Scale = new Vector2(-transformPoint.Scale.X, transformPoint.Scale.Y);
        if (groundMoveComponent != null)
            groundMoveComponent.RefreshDirectionCache();
    }

    /// <summary>Contact with the brain stops whatever carried the zombie there.</summary>
    public virtual void StopBrainContactMovement()
    {
        groundMoveComponent?.SetAlive(false);
    }

    // Drops gear it does not leave the brain with (see UsesEquippedBrainRetreatMovement).
    protected virtual void DiscardBrainJumpEquipment() { }

    // A crush that kills leaves the zombie marked as crushed, as a plant's AttackDeal does.
    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        isSmash = type == "Smash";
        base.AttackDeal(character, type, num);
        isSmash &= IsDie();
    }

    /// <summary>The model emptied the hitpoints (or the zombie died of its own accord).</summary>
    public override void Die()
    {
        if (isDestroy || StateMachine?.CurrentState == DieStateId)
            return;
        if (instance != null)
            instance.die = true;
        TowerDefenseManager.Instance.ZombieDeathDrop(this);
        HitpointsEmpty();
    }

    public virtual void HitpointsEmpty()
    {
        instance.MaskFlagsAtDeath ??= instance.maskFlags;
        instance.maskFlags = (int)CHARACTER_COLLISION_FLAGS.DYING_CHARACTER;
        if (!suppressDeathrattles)
            SpawnDeathReplacement();
        if (StateMachine == null || !SendStateEvent("ToDie"))
            DieEntered();
    }

    public virtual void DieEntered()
    {
        groundMoveComponent?.SetAlive(false);
        if (attackComponent != null)
            attackComponent.target = null;
        // A burnt body leaves the field at once: its ash takes its place.
        if (isExplode)
        {
            Destroy();
            return;
        }
        if (!IsInstanceValid(sprite))
            return;
        if (sprite.HasClip(dieAnimeClip))
            sprite.SetAnimation(dieAnimeClip, false);
        else
            Destroy();
    }

    public virtual void DieProcessing(double delta)
    {
        if (IsInstanceValid(sprite))
            sprite.timeScale = timeScale;
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        // A delayed ground movement starts once the clip played on entering its state is over.
        if (_groundMoveDelayState != null && clip != walkAnimeClip)
        {
            if (_groundMoveDelayState.IsActive)
                groundMoveComponent?.SetAlive(true);
            _groundMoveDelayState = null;
        }
    }

    /// <summary>Ground movement waits for the current clip (climbing out of water) while state stays active.</summary>
    public void ActivateGroundMovementAfterStateDelay(StateHandle state)
    {
        groundMoveComponent?.SetAlive(false);
        _groundMoveDelayState = state;
    }

    /// <summary>Stops in place: what it does next is left to the subclass.</summary>
    public void Idle() => SendStateEvent("ToIdle");

    // Purple-card zombies summon helpers on a timer.
    public virtual void SpawnZombie() { }

    // Vehicles: a spike under the wheels.
    public virtual void BurstWheel() => Hurt(instance.hitpointsSave, true);

    // Blocking: a plant in its way (a tall nut) may stop a jump.
    public virtual bool CanBlock() => false;
    public virtual string BlockType() => "";
    public virtual void Block(TowerDefenseCharacter target) { }

    /// <summary>Blown by a blover: off the field, or one cell back for those that stand on the ground.</summary>
    public virtual void Blow()
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || IsDie() || isDestroy)
            return;
        float cell = manager.GetMapGridSize().X;
        if (BlowBackAsGroundPhysique)
        {
            CreateTween().TweenProperty(this, "global_position:x", GlobalPosition.X + cell, 0.5);
            return;
        }
        var tween = CreateTween();
        tween.TweenProperty(this, "global_position:x", (float)manager.GetMapGroundRight() + cell * 2, 1.0);
        tween.TweenCallback(Callable.From(() => Destroy()));
    }

    /// <summary>Sets water-only sprite layers (duck tube, splashes): they show while in water.</summary>
    public void ConfigureWaterLineVisualLayers(params string[] layers)
    {
        _waterLineLayers = layers;
        RefreshWaterLineVisual();
    }

    private void RefreshWaterLineVisual()
    {
        if (IsInstanceValid(sprite))
            foreach (var layer in _waterLineLayers)
                sprite.SetFliter(layer, inWater);
        if (IsInstanceValid(waterLineSprite))
            waterLineSprite.Visible = inWater;
    }

    public virtual void InWater()
    {
        inWater = true;
        RefreshWaterLineVisual();
        SetZ();
    }

    public virtual void OutWater()
    {
        inWater = false;
        RefreshWaterLineVisual();
        SetZ();
        // Walking again lets WalkEntered climb out of the water first.
        if (WalkStateHandle is { IsActive: true } walk)
            StateMachine.ChangeState(walk);
    }

    /// <summary>Puts the body at its ground height (unless it is in the air).</summary>
    public virtual void SetZ()
    {
        if (ySpeed == 0)
            z = groundHeight;
    }

    /// <summary>
    /// Throws off a lost part (a head): a copy of it flies with velocity and falls to the ground,
    /// fading out; behind draws it under the body. The part itself is hidden.
    /// </summary>
    public void DamagePartCreate(StringName partName, Node2D part, Vector2 velocity, bool behind, Vector2 offset)
    {
        var parent = TowerDefenseManager.GetCharacterNode();
        if (!IsInstanceValid(part) || !IsInstanceValid(parent))
            return;
        var drop = (Node2D)part.Duplicate();
        drop.Name = $"{Name}_{partName}";
        drop.ZIndex = ZIndex + (behind ? -1 : 1);
        parent.AddChild(drop);
        drop.GlobalPosition = part.GlobalPosition + offset;
        drop.Scale = part.GlobalScale;
        drop.AddChild(new MoveComponent { velocity = velocity, gravity = 980, floorY = GlobalPosition.Y });
        var tween = drop.CreateTween();
        tween.TweenInterval(1.0);
        tween.TweenProperty(drop, "modulate:a", 0.0, 0.5);
        tween.TweenCallback(Callable.From(drop.QueueFree));
        part.Visible = false;
    }

    /// <summary>The hitpoint tier a spawned zombie takes from this one.</summary>
    public double GetInheritedSpawnHitpointScale(TowerDefenseCharacter spawned)
        => instance?.hitpointScale ?? 1.0;

    /// <summary>The size (not the facing) a spawned zombie takes from this one.</summary>
    public Vector2 GetInheritedSpawnVisualScale(TowerDefenseCharacter spawned)
        => IsInstanceValid(transformPoint) ? transformPoint.Scale.Abs() : Vector2.One;

    /// <summary>Moves along X by the step from previous to value (a tween's relative motion), so other movement is kept.</summary>
    public void ApplyRelativeMotionX(float value, ref float previous)
    {
        var position = GetLogicalGlobalPosition();
        position.X += value - previous;
        previous = value;
        SetLogicalGlobalPosition(position);
        _clockMovementFrame = Engine.GetPhysicsFrames();
    }

    // Moved by a scripted motion (knockback, a hop) this physics frame: it makes no decisions then.
    public bool IsZombieClockMovementActive() => _clockMovementFrame == Engine.GetPhysicsFrames();

    protected override void OnKnockbackDisplaced(float offsetX)
    {
        base.OnKnockbackDisplaced(offsetX);
        _clockMovementFrame = Engine.GetPhysicsFrames();
    }

    /// <summary>A splash in the water where the zombie is.</summary>
    public void CreateSplash()
    {
        var splash = ObjectManager.PoolPop(ObjectManagerConfig.OBJECT.PARTICLES_SPLASH, TowerDefenseManager.GetCharacterNode()) as TowerDefenseEffectSpriteOnce;
        if (IsInstanceValid(splash))
            splash.GlobalPosition = GetLogicalGlobalPosition();
    }

    // Zombies with transient state (a pogo's squash) reset it when the host or a save sets the main state.
    protected virtual void OnAuthoritativeMainStateRestored(StateMachineSnapshot snapshot, bool remote) { }
}
