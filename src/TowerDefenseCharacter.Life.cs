using System;
using DALVEVAN.ModEditor.ModSystem;
using Godot;
using Godot.Collections;
using static TowerDefenseEnum;

// Create, register, tick, hypnosis, death and destroy of a character.
public partial class TowerDefenseCharacter
{
    [Export] public Array<CharacterComponentDefinition> components = new();
    [Export] public string dieAnimeClip = "Die";

    // The player account a spawned character earns for (multiplayer economy).
    public EconomyAccountId EconomyOwnerAccountId;
    private bool _spawnHypnosisPending;
    public bool isShovel, isRise;

    public override void _Ready()
    {
        if (CachedEditorHint)
            return;
        instance ??= new TowerDefenseCharacterInstance(this, config, 1.0);
        buff ??= new TowerDefenseCharacterBuff(this);
        targetRegistrationComponent ??= new TargetRegistrationComponent();
        showHealthComponent ??= new ShowHealthComponent(this);
        if (componentManager == null)
        {
            componentManager = new CharacterComponentManager(this, components);
            componentConfigures.Clear();
            stateMachineConfigIndices.Clear();
            foreach (var component in componentManager.ResourceComponents)
            {
                if (component.StateMachine != null)
                    stateMachineConfigIndices.Add(componentConfigures.Count);
                componentConfigures.Add(component);
            }
            sleepComponent = componentManager.GetRuntime<SleepComponent>();
        }
        if (IsInstanceValid(sprite))
        {
            sprite.OnAnimeCompleted += AnimeCompleted;
            sprite.OnAnimeEvent += AnimeEvent;
        }
        if (inGame && !editorPreviewMode && TowerDefenseManager.Instance != null)
            TowerDefenseManager.Instance.CharacterRegister(this);
        // A spawn override (level event, wave, bungee payload) brings the character in hypnotised;
        // like ApplySpawnCampWhenReady, it waits until the subclass has fetched its components.
        if (_spawnHypnosisPending || @override is { hypnoses: true } && !instance.hypnoses)
        {
            _spawnHypnosisPending = false;
            Ready += () => { if (!instance.hypnoses) Hypnoses(); };
        }
        IdleEntered();
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Ready(this);
        if (inGame && !editorPreviewMode)
            ValriLioRuntimeSession.PublishIsolated(ValriLioHookPoints.CharacterCreated, new ValriLioCharacterEvent { Character = this, Position = GlobalPosition, GridPosition = gridPos });
    }

    public override void _ExitTree()
    {
        if (CachedEditorHint)
            return;
        if (inGame && TowerDefenseManager.Instance != null && IsInstanceValid(TowerDefenseManager.Instance.characterRegistry))
            TowerDefenseManager.Instance.CharacterUnregister(this);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (CachedEditorHint || !inGame || isDestroy)
            return;
        // Buffs scale timeScale again every frame, starting from the character's own speed on this map.
        _mapSpeed = TowerDefenseManager.GetActiveMapNode()?.GetCharacterTimeScaleMultiplier(this) ?? 1;
        timeScale = timeScaleInit * _mapSpeed;
        if (TowerDefenseManager.Instance?.IsCharacterClockPaused(this) == true)
            timeScale = 0;
        if (!IsRemoteNetworkReplica)
            buff?.Step(delta);
        else
            buff?.StepReadOnlyClient(delta);
        if (IsInstanceValid(sprite))
            sprite.timeScale = timeScale;
        double scaled = delta * timeScale;
        if (_componentAlive)
            componentManager?.PhysicsProcess(scaled);
        if (!die)
        {
            if (IsSleep()) SleepProcessing(scaled);
            else IdleProcessing(scaled);
        }
        BatchUpdate(scaled);
    }

    // Per-state hooks the subclasses fill in (_PhysicsProcess runs the one of the current state).
    public virtual void IdleEntered()
    {
        if (useIdleAnimeReset && IsInstanceValid(sprite) && !IsSleep())
            sprite.SetAnimation(idleAnimeClip);
    }
    public virtual void IdleProcessing(double delta) { }
    public virtual void SleepProcessing(double delta) { }
    public virtual void BatchUpdate(double delta) { }

    public virtual void AnimeEvent(string command, Variant argument) { }

    public virtual void AnimeCompleted(string clip)
    {
        // The death animation ends the character.
        if (die && clip == dieAnimeClip)
            Destroy();
    }

    /// <summary>
    /// Creates a character by name at a position, puts it into the battle's character node and
    /// returns it; a source character passes its economy owner on.
    /// </summary>
    public static TowerDefenseCharacter CreateCharacter(string characterName, Vector2 pos, Vector2I gridPos, double groundHeight, TowerDefenseCharacter source = null)
    {
        var manager = TowerDefenseManager.Instance;
        var parent = TowerDefenseManager.GetCharacterNode();
        if (manager == null || !IsInstanceValid(parent))
            return null;
        var character = manager.CreateCharacter(characterName, gridPos);
        if (!IsInstanceValid(character))
            return null;
        character.groundHeight = groundHeight;
        if (IsInstanceValid(source))
            character.EconomyOwnerAccountId = source.EconomyOwnerAccountId;
        parent.AddChild(character);
        character.GlobalPosition = pos;
        return character;
    }

    /// <summary>A spawned character takes its spawner's camp (a hypnotised spawner makes hypnotised spawns).</summary>
    public static void InheritSpawnCamp(TowerDefenseCharacter spawned, TowerDefenseCharacter source, bool assignLineColumnMark = false)
    {
        if (!IsInstanceValid(spawned) || !IsInstanceValid(source))
            return;
        ApplySpawnCampWhenReady(spawned, source.camp, assignLineColumnMark);
    }

    /// <summary>Sets the camp once the character is ready (its model exists then).</summary>
    public static void ApplySpawnCampWhenReady(TowerDefenseCharacter character, CHARACTER_CAMP spawnCamp, bool assignLineColumnMark = false)
    {
        if (!IsInstanceValid(character))
            return;
        if (!character.IsNodeReady())
        {
            character.Ready += () => ApplySpawnCampWhenReady(character, spawnCamp, assignLineColumnMark);
            return;
        }
        if (assignLineColumnMark && TowerDefenseManager.Instance != null)
            character.gridPos = TowerDefenseManager.Instance.GetMapGridPos(character.GlobalPosition);
        // A character of the other camp than its kind is a hypnotised one.
        if (character.camp != spawnCamp)
            character.Hypnoses();
    }

    /// <summary>Hypnotises a spawned character, now or as soon as it is ready.</summary>
    public void EnsureSpawnHypnosis(bool force = false)
    {
        if (!force && IsEffectImmune)
            return;
        if (!IsNodeReady())
        {
            _spawnHypnosisPending = true;
            return;
        }
        if (!(instance?.hypnoses ?? false))
            Hypnoses();
    }

    /// <summary>Turns the character to the other camp, facing the other way.</summary>
    public virtual void Hypnoses()
    {
        if (instance == null)
        {
            _spawnHypnosisPending = !_spawnHypnosisPending;
            return;
        }
        instance.hypnoses = !instance.hypnoses;
        camp = camp == CHARACTER_CAMP.PLANT ? CHARACTER_CAMP.ZOMBIE : CHARACTER_CAMP.PLANT;
        if (IsInstanceValid(transformPoint))
            transformPoint.Scale = new Vector2(-transformPoint.Scale.X, transformPoint.Scale.Y);
        componentManager?.GetRuntime<GroundMoveComponent>()?.RefreshDirectionCache();
        OnHypnosisStateChanged();
    }

    protected internal virtual void OnHypnosisStateChanged()
    {
        showHealthComponent?.MarkDirty();
    }

    /// <summary>Called by the model when the hitpoints run out.</summary>
    public virtual void Die()
    {
        instance.MaskFlagsAtDeath ??= instance.maskFlags;
        instance.maskFlags = (int)CHARACTER_COLLISION_FLAGS.DYING_CHARACTER;
        if (!suppressDeathrattles)
            SpawnDeathReplacement();
        if (IsInstanceValid(sprite) && sprite.HasClip(dieAnimeClip))
            sprite.SetAnimation(dieAnimeClip, false);
        else
            Destroy();
    }

    /// <summary>Called by the model when the hitpoints fall to the near-death level: the body dies with what is left.</summary>
    public virtual void NearDie()
    {
        showHealthComponent?.MarkDirty();
        die = true;
        Die();
    }

    /// <summary>What the character leaves behind when it dies (an explosion, a smaller zombie ...).</summary>
    public virtual void SpawnDeathReplacement() { }

    /// <summary>Removes the character from battle; freeInstance also frees the node.</summary>
    public virtual void Destroy(bool freeInstance = true)
    {
        if (isDestroy)
            return;
        isDestroy = true;
        OnDestroy?.Invoke(this);
        if (!skipDestroySet)
            DestroySet();
        buff?.Release();
        componentManager?.ReleaseAll();
        showHealthComponent?.Release();
        targetRegistrationComponent?.Release();
        Lifecycle("destroyed");
        DALVEVAN.ModEditor.ModSystem.ValriLioCharacters.Release(this);
        if (inGame && !editorPreviewMode)
            ValriLioRuntimeSession.PublishIsolated(ValriLioHookPoints.CharacterDestroyed, new ValriLioCharacterEvent { Character = this, Position = GlobalPosition, GridPosition = gridPos });
        if (freeInstance)
            QueueFree();
    }

    /// <summary>
    /// Rises out of the ground: after delay the body comes up from startHeight below over
    /// duration, untargetable (and with invisible hidden) meanwhile. With attackReady a zombie
    /// starts walking once up; useDirtEffect throws up the homeworld's dirt.
    /// </summary>
    public void Rise(double duration, double delay = 0, bool invisible = false, bool attackReady = false, double startHeight = 0, bool useDirtEffect = true)
    {
        var body = IsInstanceValid(transformPoint) ? transformPoint : (Node2D)sprite;
        isRise = true;
        this.invisible = invisible;
        _componentAlive = false;
        SetHitBoxEnabled(false);
        if (invisible && IsInstanceValid(body))
            body.Visible = false;
        if (useDirtEffect)
            CreateDirtEffect();
        var tween = CreateTween();
        if (IsInstanceValid(body))
        {
            float baseY = body.Position.Y;
            body.Position = new Vector2(body.Position.X, baseY + (float)startHeight);
            tween.TweenInterval(delay);
            tween.TweenCallback(Callable.From(() => body.Visible = true));
            tween.TweenProperty(body, "position:y", baseY, duration);
        }
        else
        {
            tween.TweenInterval(delay + duration);
        }
        tween.TweenCallback(Callable.From(() =>
        {
            isRise = false;
            this.invisible = false;
            _componentAlive = true;
            SetHitBoxEnabled(true);
            if (attackReady && this is TowerDefenseZombie zombie)
                zombie.WalkReady();
        }));
    }

    private void CreateDirtEffect()
    {
        var manager = TowerDefenseManager.Instance;
        var parent = TowerDefenseManager.GetCharacterNode();
        var scene = manager == null ? null : ResourceManager.Instance?.GetCharacterSprite(manager.GetEffectDirtName());
        if (!IsInstanceValid(scene) || !IsInstanceValid(parent))
            return;
        var once = TowerDefenseManager.CreateEffectSpriteOnce(scene, gridPos);
        parent.AddChild(once);
        once.GlobalPosition = GlobalPosition;
    }

    /// <summary>Dug up by the shovel: gone without death effects.</summary>
    public virtual void ShovelDestroy()
    {
        isShovel = true;
        suppressDeathrattles = true;
        Destroy();
    }

    /// <summary>
    /// Replaces the character by another one at the same place and camp. The replacement takes the
    /// hitpoint tier and size, with syncBodyHp also the body's hitpoints; this one leaves once the
    /// replacement is in battle (TransformWatcher).
    /// </summary>
    public TowerDefenseCharacter TransformTo(string characterName, bool syncBodyHp = false, Action<TowerDefenseCharacter> onTargetReady = null)
    {
        var parent = GetParent();
        var manager = TowerDefenseManager.Instance;
        if (manager == null || parent == null || instance == null)
            return null;
        var target = manager.CreateCharacter(characterName, gridPos);
        if (!IsInstanceValid(target))
            return null;
        target.Position = Position;
        target.groundHeight = groundHeight;
        target.cell = cell;
        target.EconomyOwnerAccountId = EconomyOwnerAccountId;
        parent.AddChild(target);
        ApplySpawnCampWhenReady(target, camp);
        var scale = IsInstanceValid(transformPoint) ? transformPoint.Scale.Abs() : Scale.Abs();
        parent.AddChild(new TransformWatcher(this, target, instance.hitpoints, syncBodyHp, true, onTargetReady, instance.hitpointScale, scale));
        return target;
    }

    /// <summary>Reports the destruction to the battle (zombie deaths are recorded for revivals).</summary>
    public virtual void DestroySet()
    {
        if (inGame && IsInstanceValid(packet))
            BattleEventBus.Instance?.EmitCharacterDestroy(packet, GlobalPosition, gridPos, camp,
                IsInstanceValid(transformPoint) ? transformPoint.Scale.Y : 1.0, instance?.hitpointScale ?? 1.0);
    }

    /// <summary>Hands the battle over to a transformed replacement: the old character leaves without death effects.</summary>
    private void RemoveAfterHandOver(TowerDefenseCharacter target)
    {
        skipDestroySet = true;
        suppressDeathrattles = true;
        Destroy();
    }

    /// <summary>Applies the hitpoint tier and the visual scale a transformation hands over.</summary>
    public void SetHitpointAndScale(double hitpointScale, Vector2 visualScale)
    {
        if (instance != null && hitpointScale > 0)
        {
            double ratio = hitpointScale / instance.hitpointScale;
            instance.hitpointScale = hitpointScale;
            instance.hitpoints *= ratio;
            instance.hitpointsSave *= ratio;
            instance.hitpointsNearDeath *= ratio;
        }
        var target = IsInstanceValid(transformPoint) ? transformPoint : (Node2D)this;
        target.Scale = new Vector2(Math.Sign(target.Scale.X) * Math.Abs(visualScale.X), visualScale.Y);
    }

    /// <summary>Puts the ash of a burnt character into the sprite's place (same facing and tint).</summary>
    public void ConfigureAshSprite(AdobeAnimateSprite ash)
    {
        if (!IsInstanceValid(ash))
            return;
        ash.timeScale = timeScale;
        if (IsInstanceValid(sprite))
            ash.offset = sprite.offset;
    }

    /// <summary>Heals the body by num (negative hurts through the pipeline), up to the maximum.</summary>
    public void Health(double num)
    {
        if (instance == null || die)
            return;
        num = ValriLioExtensions.Modify(ValriLioCombatPoints.Healing, new ValriLioDamageValue(GetHandle(), default, "Heal", num)).Amount;
        if (num < 0)
        {
            Hurt(-num, false);
            return;
        }
        double old = instance.hitpoints;
        instance.hitpoints += num;
        instance.RefreshAfterBodyHealing(old);
        ValriLioCombat.Life(instance, old, "Heal", null);
        showHealthComponent?.MarkDirty();
    }
}
