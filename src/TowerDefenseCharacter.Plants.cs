using System.Linq;
using Godot;
using static TowerDefenseEnum;

// Members of the base character that the plants call or override.
public partial class TowerDefenseCharacter
{
    public System.Action<TowerDefenseCharacter> OnDestroy;
    public System.Action<int> OnBodyHurt;
    // The armour took num at a position (the character's own).
    public System.Action<int, Vector2> OnArmorHurt;

    // A display copy (almanac, packet preview) that takes no part in battle.
    public bool isShow;

    // The node all body sprites hang under (tinted and shaded as one).
    [Export] public Node2D spriteGroup;

    public void SetSpriteGroupShaderParameter(string name, Variant value)
    {
        var item = IsInstanceValid(spriteGroup) ? spriteGroup : (CanvasItem)sprite;
        if (IsInstanceValid(item) && item.Material is ShaderMaterial material)
            material.SetShaderParameter(name, value);
    }

    // A hologram (projected copy) that still holds its cells on the grid.
    public bool hologramOccupiesGrid;

    public void EmitBodyHurt(double num) => OnBodyHurt?.Invoke((int)num);

    /// <summary>The camp a death effect acts for; NOONE means the character's own camp.</summary>
    public CHARACTER_CAMP DeathCamp
    {
        get => _deathCamp;
        set => _deathCamp = value;
    }

    // Components run only while alive (not while rising out of the ground).
    public bool componentAlive => _componentAlive;

    // Some component's own state machine is busy (not idle).
    public bool componentRunning => componentConfigures.Any(c => c.Alive && !c.IsReleased
        && c.StateMachine?.CurrentState is { Length: > 0 } state && !state.EndsWith("idle"));

    // Inside the grid of a battle (not in a preview or a packet).
    public bool IsInsideComponentBattlefield => inGame && !editorPreviewMode && IsInsidePlantingArea;

    // A sandbox battle gives every character the team (camp) it was placed with.
    public static bool UsesSandboxTeams
    {
        get
        {
            var manager = TowerDefenseManager.Instance;
            return manager != null && IsInstanceValid(manager.currentControl) && manager.currentControl.process is TowerDefenseBattleProcessSandbox;
        }
    }

    /// <summary>In a sandbox, what this character spawns fights for its team.</summary>
    public void InheritSandboxTeam(TowerDefenseCharacter spawned)
    {
        if (UsesSandboxTeams)
            InheritSpawnCamp(spawned, this);
    }

    // What this character spawns is hypnotized with it.
    public bool IsHypnotizedForSpawn => instance?.hypnoses ?? false;

    // The camp what it spawns starts in.
    public CHARACTER_CAMP SpawnInheritCamp => UsesSandboxTeams ? camp : IsHypnotizedForSpawn ? CHARACTER_CAMP.ZOMBIE : CHARACTER_CAMP.PLANT;

    // Spawned for a player account (multiplayer economy).
    public bool HasEconomyOwner => EconomyOwnerAccountId.IsValid;

    // Whether its death effects (deathrattles) may run.
    public bool CanTriggerDeathrattles => !suppressDeathrattles && !isShovel && !(instance?.hologram ?? false);

    public bool CheckDifferentCamp(CHARACTER_CAMP otherCamp) => otherCamp != camp;

    public double GetCurrentHitPoint() => instance?.hitpoints ?? 0;

    public bool GetHasArmor(string armorName) => instance?.ArmorHas(armorName) ?? false;

    public TowerDefenseArmorInstance GetArmorFromName(string armorName) => instance?.FindArmor(armorName);

    /// <summary>Timer speed; a timer that counts as an ability tick runs at a buff's produce time scale if one is set.</summary>
    public double GetTimerTimeScale(bool countAsTick)
    {
        if (countAsTick && buff != null)
            foreach (var running in buff.buffDictionary.Values)
                if (running.produceTimeScaleOverride is double scale)
                    return scale;
        return GetTimerTimeScale();
    }

    // The speed of the character's own logic: none while asleep or rising.
    public double GetLogicTimeScale() => IsSleep() || !_componentAlive ? 0 : timeScale;

    /// <summary>A valid target to lock on to: alive, in battle and hittable.</summary>
    public static bool IsValidLockOnTarget(TowerDefenseCharacter target)
        => IsInstanceValid(target) && !target.IsDie() && !target.isDestroy && target.inGame && target.IsHitBoxEnabled && !target.invisible;

    /// <summary>Hurt that goes through invincibility.</summary>
    public double SkipInvincibleHurt(double num, bool hurtArmor = true)
    {
        double dealt = instance?.SkipInvincibleDealHurt(num, hurtArmor) ?? 0;
        showHealthComponent?.MarkDirty();
        return dealt;
    }

    // Whether a transform (a magic bolt, a plant turning into another) may replace it.
    public bool CanBeReplacedByTransform => !IsDie() && !isDestroy && inGame && !(instance?.hologram ?? false);

    /// <summary>A bite of garlic: the character turns off to a neighbouring row.</summary>
    public virtual void Garlic()
    {
        var manager = TowerDefenseManager.Instance;
        if (manager == null || IsDie() || isDestroy || manager.gridNum.Y < 2)
            return;
        // Rows count from 1; the edge rows can only turn inwards.
        int row = gridPos.Y <= 1 ? 2 : gridPos.Y >= manager.gridNum.Y ? gridPos.Y - 1 : gridPos.Y + (GD.Randi() % 2 == 0 ? -1 : 1);
        float dy = (row - gridPos.Y) * manager.gridSize.Y;
        gridPos = new Vector2I(gridPos.X, row);
        CreateTween().TweenProperty(this, "global_position:y", GlobalPosition.Y + dy, 0.5);
    }

    // Diggers under the ground override these: a plant may force them up.
    public virtual bool CanDiggerBlock() => false;
    public virtual void BlockDigger(TowerDefenseCharacter blocker) { }

    /// <summary>A bowled nut knocks the character distance along its row over duration seconds.</summary>
    public void ApplyBowlingImpactDisplacement(double distance, double duration)
    {
        if (IsDie() || isDestroy || distance == 0)
            return;
        CreateTween().TweenProperty(this, "global_position:x", GlobalPosition.X + (float)distance, duration)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
    }

    /// <summary>A hologram copy follows the hypnosis of its source.</summary>
    public void SyncHologramHypnoses(bool hypnoses)
    {
        if (instance != null && instance.hypnoses != hypnoses)
            Hypnoses();
    }

    // Height above the ground (a jumping or flying character).
    public double z
    {
        get => IsInstanceValid(transformPoint) ? -transformPoint.Position.Y : 0;
        set { if (IsInstanceValid(transformPoint)) transformPoint.Position = new Vector2(transformPoint.Position.X, -(float)value); }
    }

    /// <summary>An attack over time (an eating zombie): num per second for delta seconds.</summary>
    public virtual void AttackDealDps(TowerDefenseCharacter character, string type, double num, double delta)
        => AttackDeal(character, type, num * delta);

    /// <summary>A hit by a projectile node: its state is taken as the hit info.</summary>
    public virtual double ProjectileHurt(TowerDefenseProjectile projectile, TowerDefenseProjectileConfig projectileConfig, bool playSplatAudio = true, Vector2 velocity = default, bool isRange = false)
    {
        var info = new ProjectileHitInfo
        {
            damage = projectile.damage,
            damageFlags = projectile.damageFlags,
            fireMethodFlags = projectile.fireMethodFlags,
            position = projectile.GlobalPosition,
            projectileHeight = projectile.projectileHeight,
            config = projectileConfig,
            fireCharacter = projectile.fireCharacter,
            attribution = projectile.Attribution,
            camp = projectile.camp,
            collisionFlags = projectile.collisionFlags,
            gridPos = projectile.gridPos,
            height = projectile.height,
        };
        return ProjectileHurt(in info, projectileConfig, playSplatAudio, velocity, isRange);
    }

    /// <summary>Healing raised the body's hitpoints from previousHitpoints.</summary>
    internal virtual void OnBodyHealthRestored(double previousHitpoints) { }

    // Runs after a progress restore has imported every character, when links between them can be rebuilt.
    public virtual void FinalizeProgressRestore() { }

    // A character whose empty variant save still means a state to import (reset) says so.
    public virtual bool ImportVariantSaveWhenEmpty() => false;

    /// <summary>What a network peer needs to spawn this character in the host's state.</summary>
    public virtual Godot.Collections.Dictionary ExportNetworkSpawnState() => new();
}
