/*
 * Runs a map that, while it is the current map and this side has gameplay authority, fires a cold
 * wind every 30 seconds of accumulated physics time, freezing each eligible plant and zombie for 5
 * seconds. Units tracked for 10 seconds also get a lasting ice slowdown. Wind visuals are built
 * entirely from a seed, so the host sends that seed and peers rebuild the same gusts through
 * ReplayMapEffect. Entry times are keyed by node name, dropped when a unit is removed, and saved
 * with the clock.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Godot.NativeInterop;
using Godot.Bridge;
using Godot.Collections;

public partial class TowerDefenseMapFrozenLaboratory : TowerDefenseMap
{
    [Export] public AdobeAnimateData coldWindAnimation;
    private const int ColdWindGustCount = 15;
    /// <summary>
    /// Absolute elapsed time of the next wave; each wave adds 30, so a wave at elapsed 30.01
    /// schedules the next one for 60.
    /// </summary>
    private double _nextWave = 30;
    private Node2D _coldWind;
    private double _elapsed;
    /// <summary>
    /// Maps a unit's node name to the elapsed time when it was first seen eligible.
    /// </summary>
    private readonly Godot.Collections.Dictionary<string, double> _entered = new();

    public override Task EnterRoom(TowerDefenseCharacter character) => Task.CompletedTask;

    /// <summary>
    /// Non-immune plants with the Water element deal half damage here; every other source deals
    /// full damage.
    /// </summary>
    public override double GetOutgoingDamageMultiplier(TowerDefenseCharacter source) =>
        source is TowerDefensePlant && !source.IsEffectImmune && (source.config.elementFlags & TowerDefenseCharacterConfig.ElementFlags.Water) != 0
            ? 0.5
            : 1.0;

    public override void ReplayMapEffect(StringName effectId, ulong randomSeed)
    {
        if (effectId == "frozen_laboratory_cold_wind") PlayColdWind(randomSeed);
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        var tower = TowerDefenseManager.Instance;
        // Only the authoritative side advances the clock and applies buffs; other peers get
        // visuals alone through ReplayMapEffect.
        if (!TowerDefenseManager.HasGameplayAuthority || !TowerDefenseManager._IsGameRunning() || tower.GetMapCurrentMap() != this) return;

        _elapsed += delta;
        var isWindWave = _elapsed >= _nextWave;
        if (isWindWave)
        {
            _nextWave += 30;
            var windSeed = GD.Randi();
            PlayColdWind(windSeed);
            if (Global.IsMultiplayerMode && MultiPlayerManager.IsHost)
                MultiPlayerManager.Instance.SendProjectileEffectSpawn(new ProjectileEffectSpawnDto { effect_id = "frozen_laboratory_cold_wind", random_seed = windSeed, camp = -1 });
        }

        foreach (var unit in tower.characterRegistry.GetCleanCharactersList())
        {
            if (unit is not TowerDefensePlant and not TowerDefenseZombie) continue;
            if (!unit.inGame || unit.isShow || unit.isDestroy || unit.IsEffectImmune || unit.IsDie() || unit.buff is null) continue;
            var key = unit.Name.ToString();
            if (!_entered.TryGetValue(key, out var entered)) _entered[key] = entered = _elapsed;
            if (isWindWave)
                unit.BuffAdd(new TowerDefenseCharacterBuffFrozen { time = 5.0, iceSpeedDownTime = 0.0, freezeAirborne = true });
            // Example: a unit first seen at elapsed 12 gets the slowdown from 22 on, unless it is
            // already Frozen or slowed or its flags block ICESPEEDDOWN; the time of
            // double.MaxValue keeps it for good.
            if (_elapsed - entered >= 10.0 && !unit.buff.BuffHas("Frozen") && !unit.buff.BuffHas("IceSpeedDown") && (unit.instance.unUseBuffFlags & (int)TowerDefenseEnum.CHARACTER_BUFF_FLAGS.ICESPEEDDOWN) == 0)
                unit.BuffAdd(new TowerDefenseCharacterBuffIceSpeedDown { time = double.MaxValue });
        }
    }

    internal override void OnBattleCharacterRemoved(TowerDefenseCharacter unit) => _entered.Remove(unit.Name.ToString());

    internal void PlayColdWind(ulong seed)
    {
        // While a previous wind node still exists, no new visuals are built, though the wave's
        // freeze buffs still apply.
        if (GodotObject.IsInstanceValid(_coldWind)) return;
        var tower = TowerDefenseManager.Instance;
        var tile = tower.GetMapGridSize();
        var area = new Rect2(tower.GetMapGridBeginPos(), tile * tower.GetMapGridNum());
        _coldWind = new Node2D { Name = "ColdWind", ZIndex = 4096 };
        TowerDefenseManager.GetCharacterNode().AddChild(_coldWind);
        var tween = _coldWind.CreateTween().SetParallel();
        var gustDuration = coldWindAnimation.frameMax / coldWindAnimation.frameRate;
        // Every random draw below comes from this seeded generator in a fixed order, which is what
        // lets a replay with the same seed rebuild identical gusts.
        using var rng = new RandomNumberGenerator { Seed = seed };
        // One gust gets no delay, so the wind shows up at once.
        var firstStartGust = rng.RandiRange(0, ColdWindGustCount - 1);
        for (var i = 0; i < ColdWindGustCount; i++)
        {
            // Gust i is placed within band i of 15, spreading gusts down the map; with i = 0 and a
            // draw of 0.5, y = 0.05 + 0.9 × 0.0333 ≈ 0.08.
            var y = Mathf.Lerp(0.05f, 0.95f, (i + rng.Randf()) / ColdWindGustCount);
            // Starts near the right edge, between 0.75 tiles inside and 0.25 tiles outside it.
            var x = area.End.X + rng.RandfRange(-0.75f, 0.25f) * tile.X;
            var scale = rng.RandfRange(0.33f, 0.53f);
            var animationSpeed = rng.RandfRange(0.76f, 1.62f);
            var delay = i == firstStartGust ? 0.0 : rng.RandfRange(0.08f, 1.8f);
            // A faster animation crosses the grid faster, so the travel time matches the playback
            // length.
            var moveDuration = gustDuration / animationSpeed;
            var sprite = new AdobeAnimateSpriteBase
            {
                flashAnimeData = coldWindAnimation,
                forceLocalRender = true,
                Scale = Vector2.One * scale,
                timeScale = animationSpeed,
                Modulate = new Color(1f, 1f, 1f, 0.82f),
                Visible = false,
                pause = true,
            };
            _coldWind.AddChild(sprite);
            sprite.GlobalPosition = new Vector2(x, area.Position.Y + area.Size.Y * y);
            sprite.SetAnimation("Idle");
            tween.TweenCallback(Callable.From(() =>
            {
                sprite.Show();
                sprite.pause = false;
            })).SetDelay(delay);
            tween.TweenProperty(sprite, "global_position:x", area.Position.X, moveDuration).SetDelay(delay);
            tween.TweenCallback(Callable.From(sprite.Hide)).SetDelay(delay + moveDuration);
        }
        // Chain waits for all parallel steps to finish before removing the wind.
        tween.Chain().TweenCallback(Callable.From(ClearColdWind));
    }

    private void ClearColdWind()
    {
        if (!GodotObject.IsInstanceValid(_coldWind)) return;
        _coldWind.Hide();
        _coldWind.QueueFree();
        // Clearing the reference lets the next wave build a new wind.
        _coldWind = null;
    }

    public override void _ExitTree()
    {
        ClearColdWind();
        base._ExitTree();
    }

    public override Godot.Collections.Dictionary SaveMapBase()
    {
        var data = base.SaveMapBase();
        data["elapsed"] = _elapsed;
        data["nextWave"] = _nextWave;
        data["entered"] = _entered.Duplicate();
        return data;
    }

    public override void LoadMapBase(Godot.Collections.Dictionary data)
    {
        base.LoadMapBase(data);
        _elapsed = data.GetValueOrDefault("elapsed", 0.0).AsDouble();
        _nextWave = data.GetValueOrDefault("nextWave", 30.0).AsDouble();
        _entered.Clear();
        if (data.TryGetValue("entered", out var entered))
            foreach (var pair in entered.AsGodotDictionary<string, double>()) _entered[pair.Key] = pair.Value;
    }
}
