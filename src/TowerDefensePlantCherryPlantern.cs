/*
 * A plant that spreads a cherry-mist aura over its own grid cell and can hold one cherry-type seed
 * packet. While it can act, BatchUpdate runs the aura with zero damage every frame and keeps a
 * one-second "Aura" timer going. Each time that timer fires, the aura deals damage and the timer
 * restarts. Packets are loaded through the stacking overrides or a mouse press with a picked
 * packet, and taken out by pressing with nothing held. On death the plant explodes and, if loaded,
 * spawns the held packet's character. _loaded, _deathReleased and _revision are shared by the
 * press, stacking, save and network paths.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

[Tool]
[GlobalClass]
[ScriptPath("res://Asset/Anime/Character/Plant/HybridPark/CherryPlantern/Scene/TowerDefensePlantCherryPlantern.cs")]
public partial class TowerDefensePlantCherryPlantern : TowerDefensePlant
{
    /// <summary>
    /// The scene is loaded on first use and kept in a static field that every instance shares.
    /// </summary>
    private static PackedScene _explosion;
    private static PackedScene Explosion =>
        _explosion ??= GD.Load<PackedScene>("uid://cibtjjjomdxnh");
    private CharacterTimerComponent _timer;
    private MousePressComponent _mousePress;
    private PointLight2D _light;
    private Node2D _shine;
    private Node2D _shineParticle;
    /// <summary>
    /// Holds the loaded packet; IsLoaded tests it with IsInstanceValid, so null means the plant is
    /// empty.
    /// </summary>
    private TowerDefensePacketConfig _loaded;
    /// <summary>
    /// Set by the first death explosion so it fires at most once; it also blocks loading and
    /// unloading afterwards.
    /// </summary>
    private bool _deathReleased;
    /// <summary>
    /// Incremented whenever the held packet, its hypnosis or the death state changes;
    /// GetNetworkSpecialStateRevision returns it.
    /// </summary>
    private int _revision;

    public bool IsLoaded => GodotObject.IsInstanceValid(_loaded);

    /// <summary>
    /// Returns false for invalid packets and for characters that are not plant configs; otherwise
    /// it accepts only the listed config names.
    /// </summary>
    public static bool IsCherryPacket(TowerDefensePacketConfig packet)
    {
        if (!GodotObject.IsInstanceValid(packet) || packet.characterConfig is not TowerDefensePlantConfig)
        {
            return false;
        }
        var name = packet.characterConfig.name;
        return name is "PlantCherryBomb" or "PlantJalaCherryBomb" or "PlantEMPCherry" or "PlantCherryPea"
            or "PlantDiceBomb" or "PlantMagnetBomb" or "PlantIceBomb" or "PlantShadowBomb"
            or "PlantGarlicBomb" or "PlantSunBomb" or "PlantJewelBomb" or "PlantSquashBomb" or "PlantSpikeBomb";
    }

    public override void _Ready()
    {
        base._Ready();
        // In editor or preview mode no components or nodes are fetched, so these fields stay null
        // and later code checks them before use.
        if (Engine.IsEditorHint() || editorPreviewMode) return;
        _timer = componentManager.GetRuntime<CharacterTimerComponent>();
        _mousePress = componentManager.GetRuntime<MousePressComponent>();
        // Must come after _timer and _mousePress are assigned, or both subscriptions are skipped.
        BindBattlefieldAbilities();
        _light = GetNode<PointLight2D>("Light");
        _shine = GetNode<Node2D>("SpriteGroup/TransformPoint/LanternShineRed");
        _shineParticle = GetNode<Node2D>("SpriteGroup/TransformPoint/LanternShineParticle");
        ApplyLoadedAnimation();
        AudioManager.Instance?.AudioPlay("Plantern", AudioManagerEnum.TYPE.SFX);
    }

    protected override void BindBattlefieldAbilities()
    {
        // Subscribes only to live components; _ExitTree repeats the same checks when it
        // unsubscribes.
        if (_timer is { IsReleased: false }) _timer.OnTimeout += Timeout;
        if (_mousePress is { IsReleased: false }) _mousePress.OnPressed += Pressed;
    }

    public override void _ExitTree()
    {
        if (_timer is { IsReleased: false }) _timer.OnTimeout -= Timeout;
        if (_mousePress is { IsReleased: false }) _mousePress.OnPressed -= Pressed;
        base._ExitTree();
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint() || !inGame || editorPreviewMode) return;

        // Visuals update on every peer. The light needs the MapEffect setting and a night map,
        // while the shine sprites need only CanRunAbility.
        var canRun = CanRunAbility();
        var shine = canRun && GameSaveManager.Instance.GetConfigValue("MapEffect").AsBool();
        if (GodotObject.IsInstanceValid(_light))
        {
            _light.Visible = shine && TowerDefenseManager.GetMapIsNight();
        }

        if (GodotObject.IsInstanceValid(_shine))
        {
            _shine.Visible = canRun;
        }
        if (GodotObject.IsInstanceValid(_shineParticle))
        {
            _shineParticle.Visible = canRun;
        }
        // Only the gameplay authority applies the aura and drives the timer.
        if (!canRun || !TowerDefenseManager.HasGameplayAuthority) return;

        // Passing false runs the mist event with zero damage on each frame.
        ApplyAura(false);
        // Starts the one-second cycle only when it is not already running, so per-frame calls
        // don't keep resetting it.
        if (_timer is { IsReleased: false } && !_timer.IsRunning("Aura")) _timer.Run("Aura", 1);
    }

    private void Timeout(string name)
    {
        if (name != "Aura") return;
        if (CanRunAbility()) ApplyAura(true);
        // Restarts even when the ability can't run, so the cycle carries on.
        _timer.Run("Aura", 1);
    }

    public void ApplyAura(bool damage)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility()) return;
        // The loop keeps only valid characters, other than this plant, that belong to another
        // camp, are not effect-immune and overlap this plant's 1x1 grid area.
        foreach (var item in TowerDefenseManager.Instance.GetCampTarget(camp, true))
        {
            var target = item.As<TowerDefenseCharacter>();
            if (GodotObject.IsInstanceValid(target) && target != this
                && target.camp != camp && !target.IsEffectImmune && target.IsInGridArea(gridPos, Vector2I.One))
            {
                // Damage is 0 on per-frame calls, and on timer ticks 80 with a cherry held or 40
                // without one.
                TowerDefenseCharacterEventCherryMist.Run(GetLogicalGlobalPosition(), target,
                    damage ? (IsLoaded ? 80 : 40) : 0);
            }
        }
    }

    /// <summary>
    /// Accepts a packet only while the plant can act, is not immune, is empty and has not died, and
    /// is not a hologram, invincible or uncollectible. The packet's hypnosis must also match the
    /// plant's.
    /// </summary>
    public bool CanAddCherry(TowerDefensePacketConfig packet)
    {
        if (!CanRunAbility() || IsEffectImmune || IsLoaded || _deathReleased) return false;
        if (instance.hologram || instance.invincible || !instance.canBeCollection) return false;
        return IsCherryPacket(packet) && instance.hypnoses == packet.GetHypnoses();
    }

    /// <summary>
    /// These overrides send the generic stacking system through the cherry load rules and the
    /// variant save format.
    /// </summary>
    public override bool hasOwnStackRule => true;

    public override string stackPlacementKind => "cherry_plantern";

    public override bool CanStackPlant(TowerDefensePacketConfig packet)
    {
        return CanAddCherry(packet);
    }

    public override bool TryStackPlant(TowerDefensePacketConfig packet)
    {
        return TryAddCherry(packet);
    }

    public override Dictionary ExportStackState()
    {
        return ExportVariantSave();
    }

    public override void ImportStackState(Dictionary data)
    {
        ImportVariantSave(data);
    }

    public bool TryAddCherry(TowerDefensePacketConfig packet)
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanAddCherry(packet))
            return false;
        _loaded = packet.CreateRuntimeStateCopy();
        // The revision bump marks the change for network state, and the idle clip switches to
        // Charge.
        _revision++;
        ApplyLoadedAnimation();
        return true;
    }

    /// <summary>
    /// With no picked packet, a press tries to take the cherry out; with a picked packet, it tries
    /// to load that packet through the picker's placement path.
    /// </summary>
    private void Pressed(Vector2 position)
    {
        if (!CanRunAbility()) return;
        var picker = TowerDefenseManager.Instance.GetPacketPickControl();
        var pending = GodotObject.IsInstanceValid(picker) ? picker.packetPick : null;
        if (!GodotObject.IsInstanceValid(pending))
        {
            if (GodotObject.IsInstanceValid(picker) && picker.HasPacketInteractionThisFrame) return;
            // Nor one a held shovel digs with (the lantern sees the press first).
            if (TowerDefenseManager.CurrentControl?.GetFeature<TowerDefenseBattleFeatureShovel>("Shovel")?.shovelPickControl.shovelPick != null) return;
            // A hypnotised plant can't be emptied by pressing.
            if (!instance.hypnoses) TakeOutCherry();
            return;
        }

        if (!CanAddCherry(pending.config)) return;

        var map = TowerDefenseManager.GetMapFeature();
        // On plant-column maps the picker collects placements for the whole column; otherwise
        // there is one placement on this cell, tagged with the same kind as stackPlacementKind.
        var placements = GodotObject.IsInstanceValid(map) && map.isPlantColumn
            ? picker.CollectColumnPlacements(gridPos.X)
            : new List<TowerDefenseInGamePacketShow.ColumnPlacement>
            {
                new(gridPos, this, "cherry_plantern")
            };
        // If the placements fail, the picker keeps its packet.
        if (!picker.ProcessColumnPlacements(placements)) return;

        // In the level editor the picked packet isn't released, and the level is marked as not
        // exportable.
        if (Global.IsEditor && SceneManager.CurrentScene == "LevelEditorStage")
        {
            LevelEditorMapEditor.instance.levelConfig.canExport = false;
            return;
        }
        picker.Release();
    }

    public bool TakeOutCherry()
    {
        if (!TowerDefenseManager.HasGameplayAuthority || !CanRunAbility() || !IsLoaded || _deathReleased)
            return false;

        // The spawned packet takes the plant's current hypnosis; if spawning fails, the cherry
        // stays loaded and the method returns false.
        var packet = _loaded.CreateRuntimeStateCopy();
        packet.overrideHypnoses = instance.hypnoses;
        if (!GodotObject.IsInstanceValid(SpawnPacket(packet, GetLogicalGlobalPosition(), 15, false, false, true)))
            return false;

        _loaded = null;
        _revision++;
        ApplyLoadedAnimation();
        return true;
    }

    private void ApplyLoadedAnimation()
    {
        // The clip is Charge when loaded and Idle when empty. It is applied at once only if the
        // plant is neither dead nor asleep; otherwise IdleEntered picks it up later.
        idleAnimeClip = IsLoaded ? "Charge" : "Idle";
        if (GodotObject.IsInstanceValid(sprite) && !IsDie() && !IsSleep())
        {
            sprite.SetAnimation(idleAnimeClip);
        }
    }

    public override void IdleEntered()
    {
        idleAnimeClip = IsLoaded ? "Charge" : "Idle";
        base.IdleEntered();
    }

    protected internal override void OnHypnosisStateChanged()
    {
        base.OnHypnosisStateChanged();
        // Keeps the held packet's hypnosis in step with the plant, so taking it out and saving
        // both carry the new state.
        if (IsLoaded)
        {
            _loaded.overrideHypnoses = instance.hypnoses;
        }
        _revision++;
    }

    public override void SpawnDeathReplacement()
    {
        // Returns early for shovel removal, suppressed deathrattles, out-of-game, immune or
        // non-authority cases.
        if (_deathReleased || suppressDeathrattles || isShovel || !inGame || IsEffectImmune
            || !TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }
        _deathReleased = true;
        _revision++;

        var globalPos = GetLogicalGlobalPosition();
        // Uses DeathCamp when it is set, else the plant's own camp; this camp drives both the
        // explosion and the payload's hypnosis.
        var sourceCamp = DeathCamp != TowerDefenseEnum.CHARACTER_CAMP.NOONE ? DeathCamp : camp;
        var explosion = TowerDefenseManager.CreateEffectParticlesOnce(Explosion, gridPos)!;
        explosion.GlobalPosition = globalPos;
        // The add_child call is deferred, so the particle node joins the tree after the current
        // call.
        TowerDefenseManager.GetCharacterNode().CallDeferred("add_child", explosion);
        AudioManager.Instance?.AudioPlay("ExplodeCherrybomb", AudioManagerEnum.TYPE.SFX);
        TowerDefenseExplode.CreateExplode(globalPos, new Vector2(1.5f, 1.5f), new()
        {
            new TowerDefenseCharacterEventExplodeHurt()
        }, new Array<TowerDefenseCharacter>(), sourceCamp);

        // An empty plant stops after the explosion; a loaded one also releases its cherry as a
        // character at the same spot.
        if (!IsLoaded) return;

        var packet = _loaded.CreateRuntimeStateCopy();
        _loaded = null;
        // The payload starts hypnotised when the source camp is ZOMBIE.
        packet.overrideHypnoses = sourceCamp == TowerDefenseEnum.CHARACTER_CAMP.ZOMBIE;
        // These plant values are captured now, so the deferred callback doesn't read them from
        // this plant later.
        var bodyHitpointScale = instance.hitpointScale;
        var bodyScale = transformPoint.Scale;
        var sourceInvisible = invisible;
        var payload = packet.Create(globalPos, gridPos, groundHeight, EconomyOwnerAccountId);
        if (!GodotObject.IsInstanceValid(payload)) return;
        TowerDefenseManager.GetCharacterNode().CallDeferred("add_child", payload);
        // Queued after the deferred add_child. It copies hitpoint scale, scale and invisibility,
        // hypnotises the payload if its camp differs from the source camp, makes it invincible and
        // uncollectible, clears checkIZM on its explode component, then publishes the spawn.
        Callable.From(() =>
        {
            if (!GodotObject.IsInstanceValid(payload) || payload.isDestroy) return;
            payload.SetHitpointAndScale(bodyHitpointScale, bodyScale);
            payload.invisible = sourceInvisible;
            if (!payload.IsEffectImmune && payload.camp != sourceCamp)
                payload.Hypnoses();
            payload.instance.invincible = true;
            payload.instance.canBeCollection = false;
            var explode = payload.componentManager.GetRuntime<ExplodeComponent>();
            if (explode != null && !explode.IsReleased) explode.checkIZM = false;
            TowerDefenseManager.PublishSpawnedCharacter(packet.saveKey, payload, true);
        }).CallDeferred();
    }

    #region Variant save

    public override Dictionary ExportVariantSave()
    {
        // deathReleased and revision are always written; the "loaded" entry is present only while
        // a packet is held.
        var data = new Dictionary
        {
            ["deathReleased"] = _deathReleased,
            ["revision"] = _revision
        };
        if (!IsLoaded) return data;
        var loaded = new Dictionary
        {
            ["saveKey"] = _loaded.saveKey,
            ["overrideHypnoses"] = _loaded.overrideHypnoses,
            ["overrideCostRise"] = _loaded.overrideCostRise,
            ["overrideCost"] = _loaded.overrideCost,
            ["overridePacketCooldown"] = _loaded.overridePacketCooldown,
            ["overrideStartingCooldown"] = _loaded.overrideStartingCooldown,
            ["overrideWeight"] = _loaded.overrideWeight,
            ["overrideWavePointCost"] = _loaded.overrideWavePointCost
        };
        TowerDefensePacketRuntimeState.Write(_loaded, loaded, "overrideSave", "canChangeCost", "changeCostList");
        data["loaded"] = loaded;
        return data;
    }

    public override void ImportVariantSave(Dictionary data)
    {
        // Missing keys default to not released and revision 0. _loaded is cleared first, so a save
        // without "loaded" leaves the plant empty.
        _deathReleased = data.GetValueOrDefault("deathReleased", false).AsBool();
        _revision = data.GetValueOrDefault("revision", 0).AsInt32();
        _loaded = null;
        if (data.TryGetValue("loaded", out var value) && value.VariantType == Variant.Type.Dictionary)
        {
            var loaded = value.AsGodotDictionary();
            // The packet is restored only if its runtime state rebuilds from saveKey and it still
            // passes IsCherryPacket. Missing override keys keep the packet's own values, except
            // overrideHypnoses, which defaults to false.
            if (TowerDefensePacketRuntimeState.TryCreate(loaded.GetValueOrDefault("saveKey", "").AsString(),
                    loaded, "overrideSave", "canChangeCost", "changeCostList", out var packet) && IsCherryPacket(packet))
            {
                _loaded = packet.CreateRuntimeStateCopy();
                _loaded.overrideHypnoses = loaded.GetValueOrDefault("overrideHypnoses", false).AsBool();
                _loaded.overrideCostRise = loaded.GetValueOrDefault("overrideCostRise", _loaded.overrideCostRise).AsInt32();
                _loaded.overrideCost = loaded.GetValueOrDefault("overrideCost", _loaded.overrideCost).AsInt32();
                _loaded.overridePacketCooldown = loaded.GetValueOrDefault("overridePacketCooldown", _loaded.overridePacketCooldown).AsDouble();
                _loaded.overrideStartingCooldown = loaded.GetValueOrDefault("overrideStartingCooldown", _loaded.overrideStartingCooldown).AsDouble();
                _loaded.overrideWeight = loaded.GetValueOrDefault("overrideWeight", _loaded.overrideWeight).AsInt32();
                _loaded.overrideWavePointCost = loaded.GetValueOrDefault("overrideWavePointCost", _loaded.overrideWavePointCost).AsInt32();
            }
        }
        // Refreshes the idle clip to match the imported state.
        ApplyLoadedAnimation();
    }

    #endregion

    /// <summary>
    /// Network special state reuses the variant save format; _revision lets peers see when it has
    /// changed.
    /// </summary>
    public override Dictionary ExportNetworkSpecialState()
    {
        return ExportVariantSave();
    }

    public override void ImportNetworkSpecialState(Dictionary data)
    {
        ImportVariantSave(data);
    }

    public override int GetNetworkSpecialStateRevision()
    {
        return _revision;
    }
}
