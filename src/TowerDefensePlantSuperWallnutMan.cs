/*
 * Runs a gold wall-nut plant that has four timed skills and a shield it raises on itself at low
 * health. Each skill runs through a cast state, and the cast animation's events trigger the
 * skill's effect. Timers and the low-health check set bits in a due mask. The idle loop picks the
 * highest-priority due skill, clears its bit, stores it in _skill and sends the cast event. The
 * animation event then runs the effect once, and the animation's end returns the plant to idle.
 * Only the gameplay authority starts timers, picks skills or applies effects, and the skill state
 * is saved and network-synced through one dictionary format.
 */
using System;
using Godot;

/// <summary>
/// SuperWallnutMan gold wall-nut plant.
/// Combines active skills, lethal-damage self-protection, and
/// wall-nut stacking.
/// </summary>
[Tool]
public partial class TowerDefensePlantSuperWallnutMan : TowerDefensePlant, INetworkSpawnStateReceiver
{
    /// <summary>
    /// Skill ids double as bit positions in _due and as the number in the "SkillN" clip and
    /// "skillN" event names, so SkillFist is bit 8 and plays clip "Skill3".
    /// </summary>
    private const int SkillShield = 1;
    private const int SkillImpact = 2;
    private const int SkillFist = 3;
    private const int SkillSlam = 4;
    private const int SkillSelfShield = 5;

    /// <summary>
    /// Seconds between casts of each timed skill. HandleTimeout restarts a timer with the same
    /// interval each time it fires.
    /// </summary>
    private const double ShieldInterval = 20.0;
    private const double ImpactInterval = 5.0;
    private const double FistInterval = 12.0;
    private const double SlamInterval = 30.0;
    private const double ImpactDamage = 500.0;
    private const double SlamDamage = 500.0;
    private const double SlamStunTime = 3.0;
    private const double SelfShieldHitpoints = 2000.0;
    /// <summary>
    /// The self-shield fires when remaining hitpoints drop into the range above 0 and up to this
    /// value. For example, a hit of 400 on 2300 hitpoints leaves 1900 and triggers it.
    /// </summary>
    private const double SelfShieldThreshold = 2000.0;
    private const double NeighborShieldHitpoints = 500.0;
    private const int NeighborShieldRange = 1;
    private const double SlamRange = 2.0;
    private const double KnockbackTime = 0.4;

    private const string CastStateId = "plant.super_wallnut_man.cast";
    private const string CastEventName = "ToSuperWallnutCast";

    /// <summary>
    /// Plant config names that CanStackPlant accepts. They are matched as exact, case-sensitive
    /// strings.
    /// </summary>
    private static readonly string[] NutPlantNames =
    [
        "PlantBowlingEasterEgg",
        "PlantBowlingWallnutShooterBoom",
        "PlantBowlingWallnutShooterNormal",
        "PlantCactusTallnut",
        "PlantCornNut",
        "PlantFireTallnut",
        "PlantFirenut",
        "PlantFirenutBowling",
        "PlantGarlicTallnut",
        "PlantGuardNut",
        "PlantHurtTallnut",
        "PlantIceTallnut",
        "PlantIcenut",
        "PlantIcenutBowling",
        "PlantImitaterW",
        "PlantJalaNut",
        "PlantJalaNutBowling",
        "PlantMagicStoneNut",
        "PlantMagnetnut",
        "PlantMagnetnutBowling",
        "PlantMelonnut",
        "PlantMelonnutBowling",
        "PlantMoneyNut",
        "PlantPorTallnut",
        "PlantPrimalNut",
        "PlantSeaNut",
        "PlantTallnut",
        "PlantTallnutArmed",
        "PlantTallnutPS",
        "PlantTallnutSurf",
        "PlantTallnutUmbrella",
        "PlantVIPNut",
        "PlantVIPNutBowling",
        "PlantWallnut",
        "PlantWallnutABC_A",
        "PlantWallnutABC_B",
        "PlantWallnutABC_C",
        "PlantWallnutBowling",
        "PlantWallnutHole",
        "PlantWallnutHoleBowling",
        "PlantWallnutQX",
        "PlantWallnutSale",
        "PlantWallnutShooter",
        "PlantWallnutSquash",
        "PlantWallnutSquashBowling",
        "PlantWallnutZ",
        "PlantWallnutZBowling"
    ];

    /// <summary>
    /// Order in which due skills are tried, with the self-shield cast first and impact last.
    /// </summary>
    private static readonly int[] SkillPriority =
    [
        SkillSelfShield,
        SkillSlam,
        SkillShield,
        SkillFist,
        SkillImpact
    ];

    private static readonly StringName FistProjectileName = new StringName("SuperWallnutManFist");
    private static readonly Vector2 FistProjectileSize = new Vector2(50.0f, 70.0f);

    /// <summary>
    /// Spawn point for the fist projectile. FistAttack reads its logical global position.
    /// </summary>
    [Export] public Marker2D fistPoint;

    private CharacterTimerComponent _timer;
    private StateHandle _castState;
    /// <summary>
    /// Bitmask of skills waiting to be cast, one bit per skill id. Several skills can be due at
    /// once while another cast plays.
    /// </summary>
    private int _due;
    /// <summary>
    /// The skill being cast or last picked. Animation clip and event names are built from it.
    /// </summary>
    private int _skill;
    /// <summary>
    /// Set when a cast is sent and cleared when its animation event runs the effect, so each cast
    /// applies its effect at most once.
    /// </summary>
    private bool _pending;
    private bool _timersStarted;
    /// <summary>
    /// Keeps the self-shield to one use until health is restored above the threshold.
    /// </summary>
    private bool _shieldUsed;
    /// <summary>
    /// Loaded from the saved "casting" flag. HandleCastEntered consumes it once to keep the current
    /// animation instead of restarting it.
    /// </summary>
    private bool _preserveCast;
    /// <summary>
    /// Countdown in scaled seconds until the next due-skill check.
    /// </summary>
    private double _retry;

    /// <summary>
    /// Sign applied to X distances, so forward distance is positive in the direction the plant
    /// fires.
    /// </summary>
    private float Facing => FireComponent.GetProjectileFacing(this);
    public override bool hasOwnStackRule => true;
    public override string stackPlacementKind => "plant_stack";

    public override bool CanStackPlant(TowerDefensePacketConfig packet)
    {
        // A plant that cannot act, is effect immune, or is a hologram, invincible or not
        // collectible refuses every stack.
        if (!CanRunAbility() || IsEffectImmune) return false;

        if (instance.hologram || instance.invincible || !instance.canBeCollection)
            return false;

        var plant = packet?.characterConfig as TowerDefensePlantConfig;
        if (plant == null) return false;
        // The packet must be on the same hypnosis side as this plant.
        if (instance.hypnoses != packet.GetHypnoses()) return false;

        return Array.IndexOf(NutPlantNames, plant.name) >= 0;
    }

    public override bool TryStackPlant(TowerDefensePacketConfig packet)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanStackPlant(packet)) return false;

        // Heals by the gap between hitpointsSave and current hitpoints, floored at zero. For
        // example, 4000 saved and 1500 current heals 2500.
        double lostHitpoints = Math.Max(0.0, instance.hitpointsSave - instance.hitpoints);
        Health(lostHitpoints);
        PlaySkillAudio("Gulp");
        return true;
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _timer = componentManager.GetRuntime<CharacterTimerComponent>();
        // A missing cast state leaves _castState invalid. Then no handlers are bound and
        // IdleProcessing never starts a cast.
        _castState = StateMachine.GetStateById(CastStateId);
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        // Handlers are bound here and removed in _ExitTree under the same guards.
        if (_timer?.IsReleased == false)
            _timer.OnTimeout += HandleTimeout;
        if (_castState?.IsValid == true)
        {
            _castState.Entered += HandleCastEntered;
            _castState.PhysicsProcessing += HandleCastProcessing;
        }
    }

    public override void _ExitTree()
    {
        if (_timer?.IsReleased == false)
            _timer.OnTimeout -= HandleTimeout;
        if (_castState?.IsValid == true)
        {
            _castState.Entered -= HandleCastEntered;
            _castState.PhysicsProcessing -= HandleCastProcessing;
        }
        base._ExitTree();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);

        // Timers start lazily on the first authorized update instead of in _Ready, so only the
        // gameplay authority ever runs them.
        if (Engine.IsEditorHint() || editorPreviewMode || _timer == null) return;
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;

        StartSkillTimersOnce();
        // Checks current hitpoints each update so the shield also triggers when health falls by
        // paths other than BodyHurt.
        ActivateSelfShield(instance.hitpoints);
    }

    public override void BodyHurt(double num)
    {
        base.BodyHurt(num);
        // Passes hitpoints minus this hit as the remaining amount after the base damage handling.
        ActivateSelfShield(instance.hitpoints - num);
    }

    internal override void OnBodyHealthRestored(double previousHitpoints)
    {
        base.OnBodyHealthRestored(previousHitpoints);
        // Re-arms the shield only when health crosses from at or below 2000 to above it.
        if (previousHitpoints <= SelfShieldThreshold && instance.hitpoints > SelfShieldThreshold)
            _shieldUsed = false;
    }

    private void StartSkillTimersOnce()
    {
        if (_timersStarted) return;
        // The flag is saved, so a loaded plant does not start a second set of timers.
        _timersStarted = true;

        _timer.Run("Shield", ShieldInterval);
        _timer.Run("Impact", ImpactInterval);
        _timer.Run("Fist", FistInterval);
        _timer.Run("Slam", SlamInterval);
    }

    private void ActivateSelfShield(double remainingHitpoints)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || IsEffectImmune || isDestroy ||
            editorPreviewMode)
            return;

        // A remaining amount of zero or less is treated as death and gets no shield.
        if (_shieldUsed || remainingHitpoints <= 0.0 || remainingHitpoints > SelfShieldThreshold
            || !IsInstanceValid(cell))
            return;

        _shieldUsed = true;

        // The shield goes on the plant's own cell. The due bit only queues the cast animation and
        // its audio.
        TowerDefenseItemSheild.CreateOnCellWithHP(cell, new StringName("SuperWallnutMan"),
            SelfShieldHitpoints, instance.hypnoses);
        MarkSkillDue(SkillSelfShield);
    }

    private void HandleTimeout(string timerName)
    {
        if (!TowerDefenseManager.HasGameplayAuthority) return;

        // Unknown timer names map to 0 and are ignored without re-arming.
        int skill = timerName switch
        {
            "Shield" => SkillShield,
            "Impact" => SkillImpact,
            "Fist" => SkillFist,
            "Slam" => SkillSlam,
            _ => 0
        };
        if (skill == 0) return;

        MarkSkillDue(skill);
        // Restarts the timer right away, so the interval counts from the timeout, not from when
        // the cast actually plays.
        _timer.Run(timerName, GetSkillInterval(skill));
    }

    private static double GetSkillInterval(int skill) => skill switch
    {
        SkillShield => ShieldInterval,
        SkillImpact => ImpactInterval,
        SkillFist => FistInterval,
        SkillSlam => SlamInterval,
        _ => SlamInterval
    };

    /// <summary>
    /// For example, marking SkillSlam sets bit 16, and clearing it leaves the other due bits
    /// untouched.
    /// </summary>
    private void MarkSkillDue(int skill) => _due |= 1 << skill;
    private bool IsSkillDue(int skill) => (_due & (1 << skill)) != 0;
    private void ClearSkillDue(int skill) => _due &= ~(1 << skill);

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);

        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
        // Picks a skill only while no cast is active. Skills that come due during a cast keep
        // their bits until later.
        if (_castState?.IsValid != true || _castState.IsActive) return;

        // Scaled by the logic time scale. Resetting to 0.1 limits checks to about one per 0.1
        // logic seconds, which is roughly every seventh frame at 60 fps and scale 1.
        _retry -= delta * GetLogicTimeScale();
        if (_retry > 0.0) return;
        _retry = 0.1;

        // A failed pick leaves _skill at 0, which only happens while no cast is active.
        if (!TryPickDueSkill(out _skill)) return;

        ClearSkillDue(_skill);
        _pending = true;
        SendStateEvent(CastEventName);
    }

    private bool TryPickDueSkill(out int skill)
    {
        skill = 0;
        foreach (int candidate in SkillPriority)
        {
            if (!IsSkillDue(candidate)) continue;
            // Impact stays due when there is no target ahead, so it casts as soon as one appears.
            if (candidate == SkillImpact && FindImpactTarget() == null) continue;

            skill = candidate;
            return true;
        }
        return false;
    }

    private void HandleCastEntered()
    {
        // After a load that was mid-cast, the first entry keeps the running animation.
        if (_preserveCast)
        {
            _preserveCast = false;
            return;
        }
        // Plays "SkillN" once without looping, then syncs the sprite speed to the logic time
        // scale.
        sprite.SetAnimation(GetSkillAnimeClip(_skill), false, 0.0);
        HandleCastProcessing(0.0);
    }

    private void HandleCastProcessing(double delta)
    {
        sprite.timeScale = GetLogicTimeScale();
    }
    private static string GetSkillAnimeClip(int skill) => $"Skill{skill.ToString()}";

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        // The animation event name is lowercase "skillN", while the clip is "SkillN".
        if (!_pending || command != $"skill{_skill.ToString()}") return;
        if (_castState?.IsActive != true || !TowerDefenseManager.HasGameplayAuthority
            || !CanRunAbility())
            return;

        _pending = false;
        ExecuteSkill(_skill);
    }

    private void ExecuteSkill(int skill)
    {
        switch (skill)
        {
            case SkillShield:
                ProtectNeighborCells();
                break;
            case SkillImpact:
                ImpactNearestTarget();
                break;
            case SkillFist:
                FistAttack();
                break;
            case SkillSlam:
                GroundSlam();
                break;
            case SkillSelfShield:
                // The shield already exists, so this cast only plays audio.
                PlaySkillAudio("Plantern");
                break;
        }
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        // Returns to idle only when the finished clip matches the current skill, so other clips
        // ending do not cut the cast short.
        if (clip == GetSkillAnimeClip(_skill) && _castState?.IsActive == true
            && TowerDefenseManager.HasGameplayAuthority)
            Idle();
    }

    // Nearest enemy ahead in the same row, only ground or air targets.
    private void ImpactNearestTarget()
    {
        TowerDefenseCharacter target = FindImpactTarget();
        if (target == null)
        {
            PlaySkillAudio("Swing");
            return;
        }

        // The target is re-found at execution time. If it vanished since the pick, the code falls
        // back to the swing sound.
        TowerDefenseCharacterEventHurt.Run(GetLogicalGlobalPosition(), target, ImpactDamage, 3, true);
        Knockback(target, 0.5);
        PlaySkillAudio("Bonk");
    }

    private TowerDefenseCharacter FindImpactTarget()
    {
        TowerDefenseCharacter best = null;
        float bestDistance = float.MaxValue;
        // Targets count only if they are ahead within one grid cell width. With a width of 80, a
        // target 60 ahead qualifies, and one 40 behind gives -40 and is rejected.
        float maxDistance = TowerDefenseManager.Instance.GetMapGridSize().X;

        foreach (Variant entry in TowerDefenseManager.Instance.GetCampTarget(camp, true))
        {
            var candidate = entry.As<TowerDefenseCharacter>();
            if (!IsImpactCandidate(candidate)) continue;

            float distance = GetForwardDistance(candidate);
            // Using >= keeps the first-found target when two are at equal distance.
            if (distance < 0.0f || distance > maxDistance || distance >= bestDistance) continue;

            best = candidate;
            bestDistance = distance;
        }
        return best;
    }

    // Fires a 50x70 fist projectile from fistPoint along this plant's row.
    private void FistAttack()
    {
        Vector2 origin = GetLogicalGlobalPosition(fistPoint);
        // Start height is the ground height under the fist point relative to this plant's own
        // groundHeight.
        double start = GetGroundHeight(origin.Y) - groundHeight;
        TowerDefenseProjectileCreateData data = BuildFistProjectileData();

        FireComponent.CreateProjectilePosition(
            this,
            null,
            start,
            origin,
            new Vector2(600.0f, 0.0f),
            data,
            data.collisionFlags,
            camp,
            spawnOverrides: new BulletFieldSpawnOverrides { gridYOverride = gridPos.Y });
        PlaySkillAudio("Swing");
    }

    public TowerDefenseProjectileCreateData BuildFistProjectileData() =>
        new TowerDefenseProjectileCreateData(FistProjectileName)
        {
            size = FistProjectileSize,
            collisionFlags = 3,
            fireMethodFlags = 5
        };

    private bool IsImpactCandidate(TowerDefenseCharacter target)
    {
        if (!CanTargetWithAbility(target)) return false;
        // The target must be in the same row as this plant.
        if (target.gridPos.Y != gridPos.Y) return false;

        int groundOrAir = GetGroundOrAirMask();
        // The target is accepted if either mask bit is set.
        return (target.instance.maskFlags & groundOrAir) != 0;
    }

    private static int GetGroundOrAirMask() => 1 | 2;

    private float GetForwardDistance(TowerDefenseCharacter target) =>
        (target.GetLogicalGlobalPosition().X - GetLogicalGlobalPosition().X) * Facing;

    private void Knockback(TowerDefenseCharacter target, double distance)
    {
        // Immune, dead, destroyed and boss targets still take the impact damage but are not pushed
        // back.
        if (!IsInstanceValid(target) || target.IsEffectImmune || target.IsHardControlImmune ||
            target.IsDie() || target.isDestroy ||
            target.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS)
            return;

        TowerDefenseCharacterEventHitBack.Run(GetLogicalGlobalPosition(), target, distance, KnockbackTime);
    }

    // Shields the left and right neighbor cells that hold a living friendly plant.
    private void ProtectNeighborCells()
    {
        bool shielded = false;
        // With range 1, this visits offsets -1 and +1 along X only, so both shielded cells are in
        // the same row.
        for (int offset = -NeighborShieldRange; offset <= NeighborShieldRange; ++offset)
        {
            if (offset == 0) continue;

            TowerDefenseCellInstance neighbor = TowerDefenseManager.GetMapCell(gridPos + new Vector2I(offset, 0));
            if (!IsInstanceValid(neighbor) || !HasShieldablePlant(neighbor)) continue;

            TowerDefenseItemSheild.CreateOnCellWithHP(neighbor, new StringName("Default"),
                NeighborShieldHitpoints, instance.hypnoses);
            shielded = true;
        }

        // The sound plays only if at least one neighbor got a shield.
        if (shielded) PlaySkillAudio("Plantern");
    }

    // Both the direct cell list and surrounded character must be a living friendly
    // TowerDefensePlant, not just any friendly character.
    private bool HasShieldablePlant(TowerDefenseCellInstance shieldCell)
    {
        foreach (TowerDefenseCharacter character in shieldCell.characterList)
        {
            if (IsShieldablePlant(character)) return true;
        }
        return IsShieldablePlant(shieldCell.characterSurround);
    }

    private bool IsShieldablePlant(TowerDefenseCharacter plant) =>
        IsInstanceValid(plant) && plant is TowerDefensePlant && !plant.IsEffectImmune && !plant.IsDie() &&
        !plant.isDestroy && !plant.IsQueuedForDeletion() && plant.camp == camp;

    // Hits enemies within two grid cells in both directions.
    private void GroundSlam()
    {
        foreach (Variant entry in TowerDefenseManager.Instance.GetCampTarget(camp, true))
        {
            var candidate = entry.As<TowerDefenseCharacter>();
            // The range is a square of up to two cells on each axis, so a 5x5 area including
            // diagonals.
            if (!IsSlamCandidate(candidate) || Mathf.Abs(candidate.gridPos.X - gridPos.X) > SlamRange ||
                Mathf.Abs(candidate.gridPos.Y - gridPos.Y) > SlamRange)
                continue;

            // Diggers that collide below are forced up before the effect is chosen.
            ForceDiggerEmerge(candidate);
            // Targets that cannot be controlled take 500 direct damage. Others are stunned for 3
            // seconds and launched by a pogo buff that deals 500 when they land.
            if (candidate.IsHardControlImmune ||
                candidate.instance.zombiePhysique == TowerDefenseEnum.ZOMBIE_PHYSIQUE.BOSS)
                TowerDefenseCharacterEventHurt.Run(GetLogicalGlobalPosition(), candidate, SlamDamage, 3, true);
            else
            {
                candidate.buff.AddBuff(new TowerDefenseCharacterBuffDizziness { time = SlamStunTime });
                candidate.buff.AddBuff(new TowerDefenseCharacterBuffPogo
                {
                    repeatJump = false,
                    clearArmorOnExit = false,
                    landingDamage = SlamDamage,
                    landingDamageCamp = (int)camp
                });
            }
        }
        PlaySkillAudio("GargantuarThump");
    }

    private bool IsSlamCandidate(TowerDefenseCharacter target)
    {
        if (!CanTargetWithAbility(target)) return false;

        int maskFlags = 1 | 16;
        // A target qualifies by mask bits 1 or 16, or by collision bit 16.
        bool onGroundOrUnderground = (target.instance.maskFlags & maskFlags) != 0;
        bool hitBelow = (target.instance.collisionFlags & 16) != 0;
        return onGroundOrUnderground || hitBelow;
    }

    private void ForceDiggerEmerge(TowerDefenseCharacter target)
    {
        if ((target.instance.collisionFlags & 16) != 0 && target.CanDiggerBlock())
            target.BlockDigger(this);
    }

    private static void PlaySkillAudio(string name) =>
        AudioManager.Instance.AudioPlay(name, AudioManagerEnum.TYPE.SFX, 0.0, true, false);

    public override Godot.Collections.Dictionary ExportVariantSave() =>
        new()
        {
            ["due"] = _due,
            ["skill"] = _skill,
            ["pending"] = _pending,
            ["timersStarted"] = _timersStarted,
            ["shieldUsed"] = _shieldUsed,
            ["casting"] = _castState?.IsActive == true
        };

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        _due = data.GetValueOrDefault("due", 0).AsInt32();
        // Clamps the skill into 0..5 so a bad save cannot build a clip name for a skill that does
        // not exist. The due mask is loaded as is.
        _skill = Mathf.Clamp(data.GetValueOrDefault("skill", 0).AsInt32(), 0, SkillSelfShield);
        _pending = data.GetValueOrDefault("pending", false).AsBool();
        _timersStarted = data.GetValueOrDefault("timersStarted", false).AsBool();
        _shieldUsed = data.GetValueOrDefault("shieldUsed", false).AsBool();
        // The saved "casting" flag becomes _preserveCast rather than directly reactivating the
        // cast state.
        _preserveCast = data.GetValueOrDefault("casting", false).AsBool();
    }

    public override Godot.Collections.Dictionary ExportNetworkSpawnState() =>
        ExportVariantSave();

    public override Godot.Collections.Dictionary ExportNetworkSpecialState() =>
        ExportVariantSave();

    /// <summary>
    /// Spawn-state imports go through the special-state path and end in ImportVariantSave, matching
    /// the export side.
    /// </summary>
    public void ImportNetworkSpawnState(Godot.Collections.Dictionary data) =>
        ImportNetworkSpecialState(data);

    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data) =>
        ImportVariantSave(data);
}
