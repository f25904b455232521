using Godot;
using static TowerDefenseEnum;

// Members of the base plant that single plants call or override.
public partial class TowerDefensePlant : IPlantStackHost
{
    // The zombie that attacked (ate) the plant last.
    public TowerDefenseZombie targetZombie;

    // The custom skins switched on for the plant ("Custom0" ...); none means the default look.
    [Export] public Godot.Collections.Array<string> currentCustom = new();

    // A plant outside battle or in a preview does nothing.
    public bool characterDisabled => !inGame || editorPreviewMode || isShow || isDestroy;

    // A preview standing on the level editor's map, outside a running battle.
    public bool editorMapPreviewMode => editorPreviewMode && !inGame;

    public Node2D characterNode => TowerDefenseManager.GetCharacterNode();

    // How the plant died (blown up, crushed), which decides its death visuals.
    public bool isExplode, isSmash;

    // Whether another plant may transform this one (a power-up, a magic bolt).
    public bool CanBeTransformed => CanBeReplacedByTransform && !isShovel;

    public bool CanTarget(TowerDefenseCharacter target) => CanTargetWithAbility(target) && CanCollision(target.instance.maskFlags) && CanTargetHeight(target);

    // The plant's attacks reach characters of these mask flags.
    public bool CanCollision(int maskFlags) => (config.collisionFlags & maskFlags) != 0;

    // A character still under the ground cannot be hit.
    public bool CanTargetHeight(TowerDefenseCharacter target) => target.instance != null && target.instance.height > CHARACTER_HEIGHT.GROUND;

    // Awake now, but its sleep component's rule says it is to sleep (a night plant by day).
    public bool CanSleep() => sleepComponent != null && !IsSleep() && sleepComponent.ShouldSleep();

    // One-shot effects wait until the battle really runs (not while a save is restored).
    public bool IsIzmOneShotGateOpen() => inGame && !IsProgressRestoreInFlight && TowerDefenseManager._IsGameRunning();

    /// <summary>Plays an action once, then loops loopIdle after a random pause of up to randomTime.</summary>
    public void PlayIdleActionAnimation(string clip, double randomTime = 0, string loopIdle = "Idle")
    {
        if (!IsInstanceValid(sprite))
            return;
        sprite.SetAnimation(clip, false);
        sprite.AddAnimation(loopIdle, randomTime > 0 ? GD.RandRange(0, randomTime) : 0, true);
    }

    /// <summary>Back to the main state (plant.plant) and the idle loop.</summary>
    public void Idle()
    {
        SendStateEvent("ToIdle");
        if (IsInstanceValid(sprite))
            sprite.SetAnimation(idleAnimeClip, true);
    }

    /// <summary>Flashes the sprite white: fadeIn, hold, fadeOut seconds.</summary>
    public void White(double fadeIn, double hold, double fadeOut)
    {
        if (!IsInstanceValid(sprite))
            return;
        var tween = CreateTween();
        tween.TweenProperty(sprite, "self_modulate", new Color(2, 2, 2), fadeIn);
        tween.TweenInterval(hold);
        tween.TweenProperty(sprite, "self_modulate", Colors.White, fadeOut);
    }

    // Buffs change timeScale every frame; this applies it at once.
    public void RefreshTimeScale()
    {
        timeScale = timeScaleInit;
        buff?.Step(0);
        if (IsInstanceValid(sprite))
            sprite.timeScale = timeScale;
    }

    public void SetVisualScale(Vector2 scale)
    {
        if (IsInstanceValid(transformPoint))
            transformPoint.Scale = scale;
        if (AppliesFormBodyScale && shadowComponent is { IsReleased: false } shadow)
            shadow.MarkDirty();
    }

    public void RestoreFullHealthAfterRevive()
    {
        if (instance == null)
            return;
        double old = instance.hitpoints;
        instance.hitpoints = instance.hitpointsSave;
        instance.nearDie = false;
        instance.RefreshAfterBodyHealing(old);
        showHealthComponent?.MarkDirty();
    }

    /// <summary>Drops a seed packet at pos that can be picked up for exitMapDuration seconds.</summary>
    public TowerDefenseInGamePacketShow SpawnPacket(TowerDefensePacketConfig packet, Vector2 pos, double exitMapDuration, bool isFall = false, bool useCost = false, bool useRandf = true)
        => TowerDefenseManager.Instance?.SpawnPacket(EconomyOwnerAccountId, packet, pos, exitMapDuration, isFall, useCost, useRandf);

    public TowerDefenseSunBase SunCreate(Vector2 pos, long sunNum, SUN_MOVING_METHOD movingMethod = SUN_MOVING_METHOD.LAND, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
        => TowerDefenseManager.Instance?.SunCreate(HasEconomyOwner ? EconomyOwnerAccountId : TowerDefenseManager.Instance.GetLocalSunAccountId(), pos, sunNum, movingMethod, 0, velocity, gravity, moveStopTime);

    // Sun for the zombie side (a hypnotized plant's).
    public TowerDefenseSunBase BrainSunCreate(Vector2 pos, long sunNum, SUN_MOVING_METHOD movingMethod = SUN_MOVING_METHOD.LAND, Vector2 velocity = default, double gravity = 980, double moveStopTime = -1)
        => TowerDefenseManager.Instance?.BrainSunCreate(HasEconomyOwner ? EconomyOwnerAccountId : TowerDefenseManager.Instance.GetLocalSunAccountId(), pos, sunNum, movingMethod, 0, velocity, gravity, moveStopTime);

    /// <summary>Sun made by the authority for one side; the manager sends it to the peers.</summary>
    public TowerDefenseSunBase ReplicatedEventSunCreate(Vector2 pos, long sunNum, bool zombieCamp, SUN_MOVING_METHOD movingMethod)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
            return null;
        var velocity = new Vector2((float)GD.RandRange(-50d, 50d), -400);
        return zombieCamp ? BrainSunCreate(pos, sunNum, movingMethod, velocity) : SunCreate(pos, sunNum, movingMethod, velocity);
    }

    /// <summary>A cold blast over the 3x3 cells around gridPos: every enemy of camp there gets the events.</summary>
    public void CreateColdEffect(CHARACTER_CAMP sourceCamp, Vector2I center, Godot.Collections.Array<TowerDefenseCharacterEventBase> events)
    {
        if (!TowerDefenseManager.HasGameplayAuthority)
            return;
        TowerDefenseExplode.CreateExplode(TowerDefenseManager.GetMapCellPlantPos(center), new Vector2(1.5f, 1.5f), events, null, sourceCamp, config.collisionFlags);
    }

    // The plant decides itself which packets may be stacked onto it (PlantStackComponent asks).
    public virtual bool hasOwnStackRule => false;
    public virtual string stackPlacementKind => PlantStackComponent.DefaultPlacementKind;
    public virtual Godot.Collections.Dictionary ExportStackState() => new();
    public virtual void ImportStackState(Godot.Collections.Dictionary data) { }

    // Whether the form's body scale (a transformed plant's size) applies to this plant.
    protected virtual bool AppliesFormBodyScale => false;

    // Plants stand in their cell; one that walks keeps its grid position updated.
    public virtual bool ShouldUpdateGridPos() => false;

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (ShouldUpdateGridPos() && TowerDefenseManager.Instance != null)
            gridPos = TowerDefenseManager.Instance.GetMapGridPos(GetLogicalGlobalPosition());
    }

    // Whether planting this plant raises its packet's cost.
    public virtual bool CountsTowardPacketCostGrowth => true;

    /// <summary>Another plant was planted over this one (an upgrade or a copy).</summary>
    public virtual void Cover(TowerDefenseCharacter character) { }

    /// <summary>The plant has been put into battle (planted or summoned).</summary>
    public virtual void Spawn() { }

    /// <summary>The skin (custom) of the plant was switched to customKey.</summary>
    public virtual void OnCustomSwitched(string customKey) { }

    /// <summary>A plant may take an attack on itself instead of being hurt (e.g. eaten by a magnet).</summary>
    public virtual bool TryConsumeAttack(TowerDefenseCharacter character, string type, double num) => false;

    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        if (character is TowerDefenseZombie zombie)
            targetZombie = zombie;
        if (TryConsumeAttack(character, type, num))
            return;
        isSmash = type == "Smash";
        base.AttackDeal(character, type, num);
        isSmash &= IsDie();
    }

    public override void DamagePointReach(string damagePointName) => ApplyDamagePointState(damagePointName);

    /// <summary>The body fell to a damage point: the plant shows its worn state.</summary>
    public virtual void ApplyDamagePointState(string damagePointName) => base.DamagePointReach(damagePointName);
}
