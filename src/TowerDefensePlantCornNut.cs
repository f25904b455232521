/*
 * A plant that turns damage it takes into lobbed counter-volleys at whoever hit it, and that the
 * player can aim to launch itself as a shell, after which it dies. The damage overrides record the
 * attacker and the physics frame. BodyHurt counts damage in steps of 100 and queues one volley per
 * step. TryRetaliate then starts the charge clip, and animation events or clip completion fire the
 * queue once, guarded by _firing and _fired. A mouse release starts the launch path instead. All
 * this state is exported for saves and network sync, with _revision incremented on each state
 * change.
 */
using Godot;

[Tool, GlobalClass]
[ScriptPath("res://Asset/Anime/Character/Plant/HybridPark/CornNut/Scene/TowerDefensePlantCornNut.cs")]
public partial class TowerDefensePlantCornNut : TowerDefensePlant
{
    /// <summary>
    /// These assets are shared by every instance and load on first access.
    /// </summary>
    private static PackedScene _explosion;
    private static PackedScene Explosion => _explosion ??= GD.Load<PackedScene>("uid://cv2wbaqlfk7fh");
    private static Texture2D _shellTexture;
    private static Texture2D ShellTexture => _shellTexture ??= GD.Load<Texture2D>("uid://dt7vdl24byr3");
    private static Texture2D _shellTextureCracked1;
    private static Texture2D ShellTextureCracked1 => _shellTextureCracked1 ??= GD.Load<Texture2D>("uid://cejnsyt1mgc4j");
    private static Texture2D _shellTextureCracked2;
    private static Texture2D ShellTextureCracked2 => _shellTextureCracked2 ??= GD.Load<Texture2D>("uid://ubw0s61nxkee");
    private MousePressComponent _mousePress;
    private Marker2D _kernalMarker;
    private Marker2D _fireMarker;
    private const string VolleyClip = "Charge";
    private const string LaunchClip = "Fire";
    /// <summary>
    /// Logical action selected from the saved revision. Animations can be
    /// restarted without re-choosing Fire or Charge.
    /// </summary>
    private string _actionClip = VolleyClip;
    /// <summary>
    /// BodyHurt trusts this attacker only when _attackerFrame matches the current physics frame.
    /// </summary>
    private TowerDefenseCharacter _attacker;
    private ulong _attackerFrame;
    /// <summary>
    /// Damage below the next multiple of 100, carried between hits so small hits still add up to
    /// volleys.
    /// </summary>
    private double _damageRemainder;
    /// <summary>
    /// One entry per earned volley, holding the attacker's grid position at the time of the hit.
    /// </summary>
    private readonly Godot.Collections.Array<Vector2I> _volleys = new();
    /// <summary>
    /// One shared gate for retaliation, launch, and delayed shell release.
    /// Without this, a new bite can add corn while the shell flight animation
    /// still looks idle.
    /// </summary>
    private bool _firing;
    /// <summary>
    /// Set once the player has aimed. From then on, damage no longer earns volleys and retaliation
    /// stays blocked.
    /// </summary>
    private bool _launching;
    /// <summary>
    /// Marks that the current action's shot has been released, so the animation event and clip
    /// completion cannot both fire it.
    /// </summary>
    private bool _fired;
    private bool _exploded;
    private Vector2I _launchGrid;
    /// <summary>
    /// Returned as the network special-state revision.
    /// </summary>
    private int _revision;
    public override void _Ready()
    {
        base._Ready();
        // Markers and the mouse component exist only at runtime, so editor previews stop here.
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _mousePress = componentManager.GetRuntime<MousePressComponent>();
        _kernalMarker = sprite.GetNode<Marker2D>("KernalSlot/KernalMarker");
        _fireMarker = sprite.GetNode<Marker2D>("FireMarker");
        BindBattlefieldAbilities();
    }
    protected override void BindBattlefieldAbilities()
    {
        // Subscribes only when the component exists and is not released; _ExitTree unsubscribes
        // under the same test.
        if (_mousePress?.IsReleased == false) _mousePress.OnFinishPressed += AimFinished;
    }
    public override void _ExitTree()
    {
        if (_mousePress?.IsReleased == false) _mousePress.OnFinishPressed -= AimFinished;
        base._ExitTree();
    }
    private void RememberAttacker(TowerDefenseCharacter attacker)
    {
        _attacker = attacker;
        _attackerFrame = Engine.GetPhysicsFrames();
    }
    public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
    {
        RememberAttacker(character);
        // The finally block clears the attacker so a later hit that arrives by another path cannot
        // reuse a stale one.
        try { base.AttackDeal(character, type, num); }
        finally { _attacker = null; }
    }
    public override double ProjectileHurt(TowerDefenseProjectile projectile, TowerDefenseProjectileConfig projectileConfig, bool playSplatAudio = true, Vector2 velocity = default, bool isRange = false)
    {
        RememberAttacker(projectile.fireCharacter);
        try { return base.ProjectileHurt(projectile, projectileConfig, playSplatAudio, velocity, isRange); }
        finally { _attacker = null; }
    }
    public override double ProjectileHurt(in ProjectileHitInfo info, TowerDefenseProjectileConfig projectileConfig, bool playSplatAudio = true, Vector2 velocity = default, bool isRange = false)
    {
        RememberAttacker(info.fireCharacter);
        try { return base.ProjectileHurt(in info, projectileConfig, playSplatAudio, velocity, isRange); }
        finally { _attacker = null; }
    }
    public override void BodyHurt(double num)
    {
        base.BodyHurt(num);
        // Takes the attacker and clears it at once, so it is used for at most one hit.
        TowerDefenseCharacter attacker = _attacker;
        _attacker = null;
        // Damage taken without authority, while launching, or at death is not counted.
        if (!TowerDefenseManager.HasGameplayAuthority || num <= 0 || _launching || IsDie())
            return;
        _damageRemainder += num;
        // For example, a remainder of 40 plus a 170-point hit gives 210, so floor(2.100001) is 2
        // volleys and 10 carries over. The epsilon absorbs floating error just below a multiple of
        // 100.
        int volleyCount = (int)System.Math.Floor((_damageRemainder + 0.000001d) / 100d);
        _damageRemainder -= volleyCount * 100d;
        if (volleyCount == 0) return;
        _revision++;
        // The remainder has already been spent, so volleys earned against an invalid, stale,
        // same-camp or effect-immune attacker are discarded.
        if (!GodotObject.IsInstanceValid(attacker) || _attackerFrame != Engine.GetPhysicsFrames() ||
            attacker.camp == camp || attacker.IsEffectImmune)
            return;
        for (int i = 0; i < volleyCount; i++) _volleys.Add(attacker.gridPos);
        TryRetaliate();
    }
    private void TryRetaliate()
    {
        // Only one charge runs at a time. Launching or an ability block defers retaliation, and
        // BatchUpdate retries it.
        if (_firing || _launching || _volleys.Count == 0 || !CanRunAbility()) return;
        _firing = true;
        _fired = false;
        _revision++;
        PlayAction(VolleyClip, "Rest");
    }
    private void PlayAction(string clip, string returnClip)
    {
        _actionClip = clip;
        PlayIdleActionAnimation(clip, 0d, returnClip);
    }
    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint() || !TowerDefenseManager.HasGameplayAuthority) return;
        // After the shell is released, the plant waits until the clip ends or the sprite is gone,
        // then destroys itself.
        if (_launching && _fired)
        {
            // The physical shell is an ordinary projectile node; the launcher
            // owns only its animation and death, never the projectile lifetime.
            if (!GodotObject.IsInstanceValid(sprite) || sprite.clipOver) Destroy(true);
        }
        else if (_volleys.Count > 0) TryRetaliate();
    }
    private void AimFinished(Vector2 position)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || _launching)
            return;
        Vector2I gridPos = TowerDefenseManager.Instance.GetMapGridPos(position);
        // Releases outside a valid map cell are ignored, so the plant stays aimable.
        if (!GodotObject.IsInstanceValid(TowerDefenseManager.GetMapCell(gridPos)))
            return;
        _launchGrid = gridPos;
        _launching = true;
        _firing = true;
        _fired = false;
        // A launch replaces retaliation, so pending volleys are dropped and the mouse press is
        // disabled to block a second aim.
        _volleys.Clear();
        _mousePress.SetAlive(false);
        _revision++;
        // A null return clip keeps the plant from going back to Rest after Fire.
        PlayAction(LaunchClip, null);
    }
    public override void IdleEntered()
    {
        base.IdleEntered();
        if (IsDie()) return;
        if (_firing)
        {
            // The launch replays without a return clip, and retaliation returns to Rest.
            PlayAction(_actionClip, _launching ? null : "Rest");
            return;
        }
        if (TowerDefenseManager.HasGameplayAuthority) TryRetaliate();
    }
    public override void AnimeEvent(string command, Variant argument)
    {
        base.AnimeEvent(command, argument);
        if (_fired || IsDie() || !TowerDefenseManager.HasGameplayAuthority) return;
        switch (command)
        {
            // The "fire" key releases the shell only on the launch path. The "charge" key fires
            // volleys only during retaliation with a non-empty queue.
            case "fire" when _firing && _launching:
                _fired = true;
                _revision++;
                LaunchShell();
                break;
            case "charge" when _firing && !_launching && _volleys.Count > 0:
                _fired = true;
                _revision++;
                ShootVolleys();
                break;
        }
    }
    private void ShootVolleys()
    {
        foreach (Vector2I gridPos in _volleys)
        {
            // Each volley has a 15% chance to be all Butter; otherwise it is all Kernal.
            var data = new TowerDefenseProjectileCreateData((GD.Randf() < 0.15f)
                ? "Butter" : "Kernal")
            {
                fireMethodFlags = 2,
                overrideCatapultHeight = true,
                catapultHeight = 250
            };
            // Five projectiles per volley land at horizontal offsets of -16, -8, 0, 8 and 16
            // pixels around the target cell.
            for (int i = 0; i < 5; i++)
                Shoot(data, gridPos, new Vector2((i - 2) * 8, 0), _kernalMarker);
        }
        _volleys.Clear();
    }
    private void LaunchShell()
    {
        // Picks the crack stage from current over saved hitpoints. For example, 40/150 ≈ 0.27
        // gives the most cracked texture, and 90/150 = 0.6 gives the first stage. A zero saved
        // value counts as intact.
        double ratio = instance.hitpointsSave > 0 ? instance.hitpoints / instance.hitpointsSave : 1d;
        var data = new TowerDefenseProjectileCreateData("CornNutCob")
        {
            projectileTexture = ratio <= 0.333 ? ShellTextureCracked2
                : ratio <= 0.666 ? ShellTextureCracked1 : ShellTexture,
            baseDamage = 0,
            scale = new Vector2(0.71f, 0.696f),
            collisionFlags = 63,
            fireMethodFlags = 2,
            overrideCatapultHeight = true,
            catapultHeight = 500
        };
        Shoot(data, _launchGrid, Vector2.Zero, _fireMarker);
        AudioManager.Instance?.AudioPlay("CobLaunch", AudioManagerEnum.TYPE.SFX, 0, true, false);
    }
    private void Shoot(TowerDefenseProjectileCreateData data, Vector2I grid, Vector2 offset, Marker2D marker)
    {
        // Refreshes the slot so the marker reflects the current animation frame before its
        // position is read.
        if (marker.GetParent() is AdobeAnimateSlot slot) slot.Update();
        Vector2 start = GetLogicalGlobalPosition(marker);
        // The projectile starts at the marker and arcs to the target cell's plant position plus
        // the offset, in the target's row.
        FireComponent.CreateProjectilePosition<TowerDefensePlantCornNut>(this, null,
            GetGroundHeight(start.Y) - groundHeight, start, new Vector2(300, 0), data,
            data.collisionFlags, camp, default, new BulletFieldSpawnOverrides()
            {
                catapultStartPositionOverride = start,
                catapultTargetPositionOverride = TowerDefenseManager.GetMapCellPlantPos(grid) + offset,
                gridYOverride = grid.Y
            });
    }
    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        // When the Fire clip finishes after release, the plant is destroyed, the same as in
        // BatchUpdate.
        if (clip == LaunchClip && _launching && _fired)
        {
            if (!IsDie()) Destroy(true);
            return;
        }
        // Only completion of the current retaliation clip ends a retaliation.
        if (clip != _actionClip || !_firing || _launching || IsDie()) return;
        // A plant move can interrupt the event keys. Finish firing only after
        // the complete source clip, but keep the command side effect at most
        // once per shot.
        if (!_fired && _volleys.Count > 0)
        {
            _fired = true;
            ShootVolleys();
        }
        // Reopens the gate and immediately tries the next queued volley.
        _firing = false;
        _revision++;
        if (TowerDefenseManager.HasGameplayAuthority) TryRetaliate();
    }
    /// <summary>
    /// The plant's death replacement is the explosion.
    /// </summary>
    public override void SpawnDeathReplacement() => ExplodeOnce();
    public override void ShovelDestroy()
    {
        ExplodeOnce();
        base.ShovelDestroy();
    }
    private void ExplodeOnce()
    {
        // There is no explosion after the shell has left, more than once, or when deathrattles are
        // suppressed, the plant is out of game, or it is effect immune.
        if (!TowerDefenseManager.HasGameplayAuthority || _exploded ||
            (_launching && _fired) || suppressDeathrattles || !inGame || IsEffectImmune)
            return;
        _exploded = true;
        _revision++;
        var explosion = Explosion.Instantiate<TowerDefenseProjectileEffectCobCannonExplode>();
        explosion.gridPos = gridPos;
        // Uses DeathCamp unless it is NOONE, in which case the plant's own camp is used.
        explosion.camp = DeathCamp == TowerDefenseEnum.CHARACTER_CAMP.NOONE ? camp : DeathCamp;
        explosion.GlobalPosition = TowerDefenseManager.GetMapCellPlantPos(gridPos);
        // Added deferred, so the explosion joins the character node after the current call.
        TowerDefenseManager.GetCharacterNode().CallDeferred("add_child", explosion);
    }
    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        // Volleys and the attacker recorded before the hypnosis change are dropped rather than
        // fired.
        _attacker = null;
        _volleys.Clear();
        _revision++;
    }
    public override Godot.Collections.Dictionary ExportVariantSave() => new()
    {
        // This carries cumulative hits and already-earned launches across moves.
        ["damageRemainder"] = _damageRemainder,
        ["volleys"] = _volleys.Duplicate(false),
        ["firing"] = _firing,
        ["launching"] = _launching,
        ["fired"] = _fired,
        ["actionClip"] = _actionClip,
        ["exploded"] = _exploded,
        ["launchGrid"] = _launchGrid,
        ["revision"] = _revision
    };
    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Clamped to 0..100, since a valid remainder never reaches a full volley beyond that.
        _damageRemainder = Mathf.Clamp(data.GetValueOrDefault("damageRemainder", 0d).AsDouble(), 0, 100);
        _volleys.Clear();
        if (data.ContainsKey("volleys"))
            foreach (var value in data["volleys"].AsGodotArray()) _volleys.Add(value.AsVector2I());
        _firing = data.GetValueOrDefault("firing", false).AsBool();
        _launching = data.GetValueOrDefault("launching", false).AsBool();
        _fired = data.GetValueOrDefault("fired", false).AsBool();
        _actionClip = data.GetValueOrDefault("actionClip", VolleyClip).AsString();
        // An empty saved clip name falls back to Charge.
        if (string.IsNullOrEmpty(_actionClip)) _actionClip = VolleyClip;
        _exploded = data.GetValueOrDefault("exploded", false).AsBool();
        _launchGrid = data.GetValueOrDefault("launchGrid", Vector2I.Zero).AsVector2I();
        _revision = data.GetValueOrDefault("revision", 0).AsInt32();
        // For a save taken mid-launch before release, the shell is marked fired and released
        // deferred, so it is neither lost nor fired twice.
        if (_launching && !_fired && TowerDefenseManager.HasGameplayAuthority)
        {
            _fired = true;
            Callable.From(LaunchShell).CallDeferred();
        }
        // Aiming is re-enabled only when no launch is in progress.
        _mousePress?.SetAlive(!_launching);
    }
    /// <summary>
    /// Network sync reuses the save dictionary, and the revision lets peers detect changes.
    /// </summary>
    public override Godot.Collections.Dictionary ExportNetworkSpecialState() => ExportVariantSave();
    public override void ImportNetworkSpecialState(Godot.Collections.Dictionary data) => ImportVariantSave(data);
    public override int GetNetworkSpecialStateRevision() => _revision;
}
