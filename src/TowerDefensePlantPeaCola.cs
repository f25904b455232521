/*
 * Runs a plant with three timed abilities: a straight pea shot at the nearest zombie ahead in its
 * row, a lobbed bubble every 8 seconds and a fountain burst every 15 seconds. On the gameplay
 * authority, BatchUpdate advances the timers and starts one action at a time by playing its clip.
 * AnimeEvent then applies that action's effect once, and AnimeCompleted returns the plant to idle.
 * Losing hitpoints past two-thirds and one-third of the saved maximum, and dying, release extra
 * fountains and set a damage-stage attack-speed slow. _revision, _action and _fountainCount are
 * the networked state, from which other peers replay clips and fountain graphics.
 */
using System;
using System.Collections.Generic;
using Godot;
using static TowerDefenseEnum;

[Tool]
public partial class TowerDefensePlantPeaCola : TowerDefensePlant
{
    [Export] public PackedScene fountainScene;
    [Export] public TowerDefenseCharacterBuffConfig fountainHaste;

    readonly TowerDefenseProjectileCreateData _pea = new TowerDefenseProjectileCreateData("PeaCola");
    /// <summary>
    /// Bubble projectile data; its catapult height is forced to 400 instead of the default.
    /// </summary>
    readonly TowerDefenseProjectileCreateData _bubble = new TowerDefenseProjectileCreateData("PeaColaBubble")
    {
        scale = new Vector2(0.26f, 0.26f), fireMethodFlags = 2, damageFlags = 10,
        overrideCatapultHeight = true, catapultHeight = 400
    };

    /// <summary>
    /// An empty string means idle. Otherwise it holds the clip of the running action, and while it
    /// is set, BatchUpdate starts nothing new.
    /// </summary>
    string _action = "";
    /// <summary>
    /// _fireTime counts down to the next pea, while _bubbleTime and _fountainTime count up towards
    /// 8 and 15 seconds.
    /// </summary>
    double _fireTime;
    double _bubbleTime;
    double _fountainTime;
    /// <summary>
    /// The damage stage already paid out in fountains: 0 to 2 from hurt, and set to 3 on death so
    /// no further fountains follow.
    /// </summary>
    int _damageStage;
    /// <summary>
    /// Set once an action's effect is applied, so repeated animation events within one clip do
    /// nothing.
    /// </summary>
    bool _actionFired;
    /// <summary>
    /// Incremented whenever the action or the fountain count changes, so the network layer knows to
    /// resend ExportNetworkSpecialState.
    /// </summary>
    int _revision;
    /// <summary>
    /// Running total of fountains fired; remote peers compare it with their own copy to know how
    /// many graphics to replay.
    /// </summary>
    int _fountainCount;
    CHARACTER_CAMP _fountainCamp;

    Marker2D _peaMarker;
    Marker2D _bubbleMarker;
    Marker2D _fountainMarker;

    const int GroundMask = 1;
    const string DamageSlowKey = "AttackSpeedDown";
    /// <summary>
    /// Marks the slow buff as the one owned by the damage stage. SyncDamageSlow leaves any
    /// AttackSpeedDown buff with a different time alone.
    /// </summary>
    const double DamageSlowKeepTime = 1000000;

    /// <summary>
    /// Zombie-camp copies fire towards negative X.
    /// </summary>
    int FireDirection => camp == CHARACTER_CAMP.ZOMBIE ? -1 : 1;
    double FireInterval => 0.5;

    public override void _Ready()
    {
        base._Ready();
        // In the editor the markers stay null, so GetMuzzlePosition uses its fallback offsets.
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _peaMarker = sprite.GetNodeOrNull<Marker2D>("MuzzleSlot/PeaMarker");
        _bubbleMarker = sprite.GetNodeOrNull<Marker2D>("StrawSlot/BubbleMarker");
        _fountainMarker = sprite.GetNodeOrNull<Marker2D>("MuzzleSlot/FountainMarker");
    }

    /// <summary>
    /// Uses the marker's position when it exists. Otherwise it offsets from the plant with X
    /// mirrored; for example, fallback (24,-15) with direction -1 gives (-24,-15).
    /// </summary>
    Vector2 GetMuzzlePosition(Marker2D marker, Vector2 fallback, int direction)
    {
        if (GodotObject.IsInstanceValid(marker))
            return GetLogicalGlobalPosition(marker);
        return GetLogicalGlobalPosition() + new Vector2(fallback.X * direction, fallback.Y);
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);
        // Scales after the base call, so the Fire clip plays five times faster than the rate the
        // base set.
        if (_action == "Fire")
            sprite.timeScale *= 5.0;
    }

    public override void IdleEntered()
    {
        base.IdleEntered();
        // On returning to idle mid-action, restarts the action clip unless it is already playing.
        if (_action != "" && sprite.HasClip(_action) && sprite.clip != _action)
            PlayIdleActionAnimation(_action, randomTime: 0.0);
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        // Only the authority runs timers and picks actions; other peers receive _action through
        // ImportNetworkSpecialState.
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
        SyncDamageSlow();
        double gameDelta = delta * GetTimerTimeScale(true);
        _fireTime -= gameDelta;
        _bubbleTime += gameDelta;
        _fountainTime += gameDelta;
        // Timers keep running during an action, but nothing new starts. The priority is fountain,
        // then bubble, then pea. Subtracting keeps overshoot: a _bubbleTime of 8.3 leaves 0.3.
        if (_action != "") return;
        if (_fountainTime >= 15.0)
        {
            _fountainTime -= 15.0;
            StartAction("Skill2");
        }
        else if (_bubbleTime >= 8.0)
        {
            _bubbleTime -= 8.0;
            StartAction("Skill1");
        }
        else if (_fireTime <= 0.0 && FindFrontZombie() != null)
        {
            _fireTime = FireInterval;
            StartAction("Fire");
        }
    }

    void SyncDamageSlow()
    {
        // Skips when there is no buff holder or it has been released.
        if (buff?.IsReleased ?? true) return;
        TowerDefenseCharacterBuffAttackSpeedDown slow = buff.BuffGet(DamageSlowKey) as TowerDefenseCharacterBuffAttackSpeedDown;
        // A slow with another duration belongs to something else and is not touched.
        if (slow != null && slow.time != DamageSlowKeepTime) return;
        int stage = GetDamageStage(instance.hitpoints);
        if (stage == 0)
        {
            if (slow == null) return;
            buff.DeleteBuff(DamageSlowKey);
            RefreshTimeScale();
            return;
        }

        // Stage 1 halves the attack speed and stage 2 quarters it. A still-running slow with the
        // same scale is not re-added.
        double scale = stage == 1 ? 0.5 : 0.25;
        if (slow != null && slow.currentTime < slow.time && Math.Abs(slow.timeScaleValue - scale) < 0.000001)
            return;
        buff.AddBuff(new TowerDefenseCharacterBuffAttackSpeedDown
        {
            timeScaleValue = scale,
            time = DamageSlowKeepTime
        });
        RefreshTimeScale();
    }

    void StartAction(string clip)
    {
        _action = clip;
        _actionFired = false;
        _revision++;
        // The effect itself waits for the matching animation event in AnimeEvent.
        PlayIdleActionAnimation(clip, randomTime: 0.0);
    }

    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        // The bubble sound plays on every peer, but the projectile and the other effects run only
        // on the authority.
        if (_actionFired || !CanRunAbility()) return;
        if (command == "skill1" && _action == "Skill1")
        {
            _actionFired = true;
            AudioManager.Instance?.AudioPlay("PeaColaBubble", AudioManagerEnum.TYPE.SFX, 0.0, true);
            if (TowerDefenseManager.HasGameplayAuthority) ShootBubble();
            return;
        }
        if (!TowerDefenseManager.HasGameplayAuthority) return;
        if (command == "fire" && _action == "Fire")
        {
            _actionFired = true;
            ShootPea();
        }
        else if (command == "skill2" && _action == "Skill2")
        {
            _actionFired = true;
            FireFountain(camp);
        }
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        // Completion of an unrelated clip does not end the action.
        if (clip != _action) return;
        _action = "";
        _revision++;
    }

    /// <summary>
    /// Picks the zombie with the smallest X distance ahead along FireDirection. Zombies behind
    /// (negative distance) are skipped, a distance of 0 counts, and targetMask filters by the
    /// zombie's maskFlags.
    /// </summary>
    TowerDefenseZombie FindFrontZombie(int targetMask = (int)PLANT_HURT_TYPE.GROUND)
    {
        TowerDefenseManager manager = TowerDefenseManager.Instance;
        List<TowerDefenseCharacter> characters = manager.characterRegistry.GetCharactersForGridWindowList(
            gridPos.X, gridPos.Y, manager.GetMapGridNum().X);
        TowerDefenseZombie result = null;
        float resultDistance = float.PositiveInfinity;
        float origin = GetLogicalGlobalPosition().X;
        foreach (TowerDefenseCharacter entry in characters)
        {
            if (entry is not TowerDefenseZombie zombie || !CanTargetWithAbility(zombie) ||
                (zombie.instance.maskFlags & targetMask) == 0) continue;
            float distance = (zombie.GetLogicalGlobalPosition().X - origin) * FireDirection;
            if (distance < 0 || distance >= resultDistance) continue;
            resultDistance = distance;
            result = zombie;
        }
        return result;
    }

    void ShootPea()
    {
        sprite.UpdateChild();
        Vector2 muzzle = GetMuzzlePosition(_peaMarker, new Vector2(24, -15), FireDirection);
        // Horizontal speed 360, signed by camp direction and by the projectile facing the fire
        // component reports.
        float speedX = 360 * FireDirection * FireComponent.GetProjectileFacing(this);
        FireComponent.CreateProjectilePosition(this, null,
            GetGroundHeight(muzzle.Y) - groundHeight, muzzle,
            new Vector2(speedX, 0), _pea, GroundMask, camp);
    }

    void ShootBubble()
    {
        // With no zombie, the bubble lands three columns ahead, clamped to 1..maxX: gridPos.X 8
        // and maxX 9 give column 9. No valid map cell there means no shot.
        TowerDefenseZombie target = FindFrontZombie((int)PLANT_HURT_TYPE.ALL);
        int maxX = TowerDefenseManager.Instance.GetMapGridNum().X;
        int gridX = Mathf.Clamp(gridPos.X + FireDirection * 3, 1, maxX);
        Vector2I targetGrid = target?.gridPos ?? new Vector2I(gridX, gridPos.Y);
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.GetMapCell(targetGrid))) return;
        sprite.UpdateChild();
        Vector2 muzzle = GetMuzzlePosition(_bubbleMarker, new Vector2(26, -42), FireDirection);
        BulletFieldSpawnOverrides spawn = new BulletFieldSpawnOverrides
        {
            fireMethodFlagsOverride = 2,
            catapultStartPositionOverride = muzzle,
            catapultTargetPositionOverride = target?.GetLogicalGlobalPosition() ??
                                             TowerDefenseManager.GetMapCellPlantPos(targetGrid),
            gridYOverride = targetGrid.Y
        };
        FireComponent.CreateProjectilePosition(this, target,
            GetGroundHeight(muzzle.Y) - groundHeight, muzzle, Vector2.Zero, _bubble,
            (int)PLANT_HURT_TYPE.ALL, camp, spawnOverrides: spawn);
    }

    public override void BodyHurt(double num)
    {
        base.BodyHurt(num);
        // Only non-lethal hits pay out here; a killing hit is left to SpawnDeathReplacement. The
        // remaining hitpoints are computed as current minus num.
        if (!TowerDefenseManager.HasGameplayAuthority || !inGame || num <= 0 || suppressDeathrattles) return;
        double hitpoints = instance.hitpoints - num;
        if (hitpoints <= 0) return;
        int stage = GetDamageStage(hitpoints);
        // Crossing both thresholds in one hit (stage 0 to 2) gives two fountains.
        int count = stage - _damageStage;
        if (count <= 0) return;
        _damageStage = stage;
        TriggerFountains(count, camp);
    }

    public override void ApplyDamagePointState(string damagePointName)
    {
        base.ApplyDamagePointState(damagePointName);
        if (!TowerDefenseManager.HasGameplayAuthority || instance.hitpoints <= 0 || IsDie())
            return;
        SyncDamageSlow();
    }

    /// <summary>
    /// With hitpointsSave 300, stage 1 starts at 199.8 or below and stage 2 at 99.9 or below.
    /// </summary>
    int GetDamageStage(double hitpoints)
    {
        if (hitpoints <= instance.hitpointsSave * 0.333)
            return 2;
        return hitpoints <= instance.hitpointsSave * 0.666 ? 1 : 0;
    }

    public override void SpawnDeathReplacement()
    {
        base.SpawnDeathReplacement();
        if (!TowerDefenseManager.HasGameplayAuthority || !inGame || suppressDeathrattles) return;
        // Tops the total up to three fountains: dying at stage 1 releases two. The fountains use
        // DeathCamp unless it is NOONE.
        int count = 3 - _damageStage;
        if (count <= 0) return;
        _damageStage = 3;
        TriggerFountains(count,
            DeathCamp == CHARACTER_CAMP.NOONE ? camp : DeathCamp);
    }

    /// <summary>
    /// One fountain fires at once. Several go to a burst node added deferred under the character
    /// node. The count is raised by the full amount up front, so remote peers replay every graphic.
    /// </summary>
    void TriggerFountains(int count, CHARACTER_CAMP sourceCamp)
    {
        int direction = sourceCamp == CHARACTER_CAMP.ZOMBIE ? -1 : 1;
        if (count <= 1)
        {
            FireFountain(sourceCamp);
            return;
        }
        _fountainCamp = sourceCamp;
        _fountainCount += count;
        _revision++;
        TowerDefensePeaColaFountainBurst burst = new TowerDefensePeaColaFountainBurst
        {
            fountainScene = fountainScene,
            sourcePosition = GetLogicalGlobalPosition(),
            effectPosition = GetMuzzlePosition(_fountainMarker, new Vector2(7, -24), direction),
            gridPosition = gridPos,
            sourceCamp = sourceCamp,
            haste = fountainHaste,
            direction = direction,
            remaining = count
        };
        TowerDefenseManager.GetCharacterNode()?.CallDeferred(Node.MethodName.AddChild, burst);
    }

    void FireFountain(CHARACTER_CAMP sourceCamp)
    {
        int direction = sourceCamp == CHARACTER_CAMP.ZOMBIE ? -1 : 1;
        _fountainCamp = sourceCamp;
        _fountainCount++;
        _revision++;
        ShowFountain(direction);
        ApplyFountainEffects(GetLogicalGlobalPosition(), gridPos, direction, sourceCamp, fountainHaste);
    }

    /// <summary>
    /// Collects characters in the source cell and the three cells ahead. In the source cell, only
    /// zombies not behind the origin count, and duplicates are dropped. Enemy zombies take 500
    /// damage and a knockback; same-camp plants other than bowling ones get a fresh haste instance.
    /// Validity is rechecked in the second loop because hurting can kill entries.
    /// </summary>
    internal static void ApplyFountainEffects(Vector2 origin, Vector2I gridPosition, int direction,
        CHARACTER_CAMP sourceCamp, TowerDefenseCharacterBuffConfig haste)
    {
        TowerDefenseManager manager = TowerDefenseManager.Instance;
        if (manager == null) return;
        List<TowerDefenseCharacter> affected = new List<TowerDefenseCharacter>();
        for (int offset = 0; offset <= 3; offset++)
        {
            int x = gridPosition.X + offset * direction;
            foreach (TowerDefenseCharacter entry in manager.characterRegistry.GetCharactersForGridWindowList(x, gridPosition.Y, 0))
            {
                if (!GodotObject.IsInstanceValid(entry) || entry.IsEffectImmune || entry.IsDie() || entry.isDestroy) continue;
                if (offset == 0 && (entry is not TowerDefenseZombie ||
                    (entry.GetLogicalGlobalPosition().X - origin.X) * direction < 0)) continue;
                if (!affected.Contains(entry)) affected.Add(entry);
            }
        }
        foreach (TowerDefenseCharacter entry in affected)
        {
            if (!GodotObject.IsInstanceValid(entry) || entry.IsDie() || entry.isDestroy) continue;
            if (entry is TowerDefenseZombie && entry.camp != sourceCamp && TowerDefenseCharacter.IsValidLockOnTarget(entry))
            {
                TowerDefenseCharacterEventHurt.Run(
                    origin, entry, 500, (int)PLANT_HURT_TYPE.ALL, true);
                TowerDefenseCharacterEventHitBack.Run(origin, entry, 0.5, 0.3);
            }
            else if (entry is TowerDefensePlant fountainHasteTarget &&
                     entry is not TowerDefensePlantBowlingBase &&
                     fountainHasteTarget.camp == sourceCamp &&
                     haste != null)
                fountainHasteTarget.BuffAdd(haste.CreateRuntimeInstance());
        }
    }

    /// <summary>
    /// Mirrors the graphic by direction and frees it when its animation completes. The add and the
    /// animation start are both deferred, so the node is in the tree before Idle plays.
    /// </summary>
    internal static void SpawnFountainGraphic(PackedScene scene, Vector2 worldPosition, int direction)
    {
        Node2D parent = TowerDefenseManager.GetCharacterNode();
        if (scene == null || !GodotObject.IsInstanceValid(parent)) return;
        AudioManager.Instance?.AudioPlay("Fume", AudioManagerEnum.TYPE.SFX, 0.0, true);
        AdobeAnimateSprite graphic = scene.Instantiate<AdobeAnimateSprite>();
        graphic.Position = parent.ToLocal(worldPosition);
        graphic.Scale = new Vector2(direction, 1);
        graphic.OnAnimeCompleted += _ => graphic.QueueFree();
        parent.CallDeferred(Node.MethodName.AddChild, graphic);
        Callable.From(() => graphic.SetAnimation("Idle", false)).CallDeferred();
    }

    void ShowFountain(int direction)
    {
        sprite.UpdateChild();
        SpawnFountainGraphic(fountainScene,
            GetMuzzlePosition(_fountainMarker, new Vector2(7, -24), direction), direction);
    }

    /// <summary>
    /// The save holds timers, stage and action; the fountain count and revision are not saved.
    /// </summary>
    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            ["fireTime"] = _fireTime, ["bubbleTime"] = _bubbleTime, ["fountainTime"] = _fountainTime,
            ["damageStage"] = _damageStage, ["action"] = _action, ["actionFired"] = _actionFired
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        _fireTime = data.GetValueOrDefault("fireTime", 0.0).AsDouble();
        _bubbleTime = data.GetValueOrDefault("bubbleTime", 0.0).AsDouble();
        _fountainTime = data.GetValueOrDefault("fountainTime", 0.0).AsDouble();
        _damageStage = data.GetValueOrDefault("damageStage", 0).AsInt32();
        _action = data.GetValueOrDefault("action", "").AsString();
        _actionFired = data.GetValueOrDefault("actionFired", false).AsBool();
    }

    public override int GetNetworkSpecialStateRevision() { return _revision; }

    public override Godot.Collections.Dictionary ExportNetworkSpecialState()
    {
        return new Godot.Collections.Dictionary { ["action"] = _action, ["fountainCount"] = _fountainCount,
            ["fountainCamp"] = (int)_fountainCamp };
    }

    /// <summary>
    /// A changed action restarts its clip locally. Each fountain count above the local one replays
    /// only the graphic, since the effects were already applied on the authority.
    /// </summary>
    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data)
    {
        string action = data.GetValueOrDefault("action", "").AsString();
        if (_action != action)
        {
            _action = action;
            _actionFired = false;
            if (_action != "") PlayIdleActionAnimation(_action, randomTime: 0.0);
        }
        int count = data.GetValueOrDefault("fountainCount", 0).AsInt32();
        if (count <= _fountainCount) return;
        // Direction comes from the sent camp, because a death fountain may use DeathCamp rather
        // than the plant's own camp.
        CHARACTER_CAMP playerCamp = (CHARACTER_CAMP)data.GetValueOrDefault("fountainCamp", 0).AsInt32();
        int direction = playerCamp == CHARACTER_CAMP.ZOMBIE ? -1 : 1;
        for (int i = _fountainCount; i < count; i++) ShowFountain(direction);
        _fountainCount = count;
    }
}
