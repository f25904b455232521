/*
 * A sun pickup that, when collection starts, spawns an explosion effect, plays a sound and flashes
 * the screen on every peer. Only where gameplay authority exists does it also create a damaging
 * 3.5 by 3.5 explosion, with the camp chosen by zombieCamp. Its collect value is negated for the
 * zombie camp. When the timer fires, it is collected if the SunCollect feature is nonzero, and
 * otherwise falls back to the base decay. ExportDropState and ImportDropState carry zombieCamp and
 * the exploded flag.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// Doom shroom sun. On collect it explodes, damaging the alignment opposite to where it was collected.
/// </summary>
[GlobalClass]
public partial class TowerDefenseSunDoom : TowerDefenseSunBase
{
    public bool zombieCamp;

    private bool _exploded;

    private static PackedScene _explosion;

    private static PackedScene Explosion
    {
        // Loaded on first access and cached in the static field shared by all doom suns.
        get => _explosion ??= GD.Load<PackedScene>("uid://0hfxonqijrv0");
    }

    public override string GetGroupName() => "DoomSun";

    public override ObjectManagerConfig.OBJECT GetPoolKey() => ObjectManagerConfig.OBJECT.SUN_DOOM;

    public override long GetCollectValue()
    {
        // Negated when zombieCamp is set, e.g. sunNum 50 yields -50.
        return zombieCamp ? -sunNum : sunNum;
    }

    /// <summary>
    /// Doom sun should not auto-collect.
    /// </summary>
    public override bool ShouldAutoCollect()
    {
        // Forced off before the base check, so the base decision always sees auto-collect
        // disabled.
        autoCollect = false;
        return base.ShouldAutoCollect();
    }

    public override void OnRefresh()
    {
        // Resets pooled state so a reused instance starts unexploded, in the default camp and with
        // no grid position.
        gridPos = new Vector2I(-1, -1);
        zombieCamp = false;
        _exploded = false;
    }

    public override void OnReady()
    {
        dieDownTimer.Timeout += DieDown;
    }

    /// <summary>
    /// Doom sun cannot die down due to natural decay channels.
    /// </summary>
    public override bool OnDieDown()
    {
        return false;
    }

    public override void DieDown()
    {
        // Already collected suns are skipped so the timer cannot trigger a second collection or a
        // decay.
        if (isCollect) return;

        if (GameSaveManager.Instance.GetFeatureValue("SunCollect") != 0)
        {
            Collection();
            return;
        }

        base.DieDown();
    }

    public override void OnCollectStart()
    {
        if (_exploded) return;
        // Set before any effect so repeated calls, or a sun imported with exploded true, do
        // nothing.
        _exploded = true;

        var pos = sprite.GlobalPosition;
        gridPos = TowerDefenseManager.Instance.GetMapGridPos(pos);

        // explosion effect node is created on all peers (view layer)
        var node = TowerDefenseManager.CreateEffectParticlesOnce(Explosion, gridPos);
        TowerDefenseManager.GetCharacterNode().AddChild(node);
        node.GlobalPosition = pos;

        AudioManager.Instance.AudioPlay("ExplodeDoomShroom");
        ViewManager.Instance.FullScreenColorBlink(Colors.DarkSlateBlue);

        // damage is server authority
        if (!TowerDefenseManager.HasGameplayAuthority) return;

        TowerDefenseExplode.CreateExplode(
            pos,
            new Vector2(3.5f, 3.5f),
            new Array<TowerDefenseCharacterEventBase>
            {
                new TowerDefenseCharacterEventExplodeHurt
                {
                    // Damage depends on value: sunNum 75 or more gives 500, while e.g. 50 gives
                    // 200.
                    num = sunNum >= 75 ? 500 : 200
                }
            },
            campType: zombieCamp
                ? TowerDefenseEnum.CHARACTER_CAMP.FOE
                : TowerDefenseEnum.CHARACTER_CAMP.FRIENDLY);
    }

    public override Dictionary ExportDropState() => new()
    {
        ["zombieCamp"] = zombieCamp,
        ["exploded"] = _exploded,
    };

    public override void ImportDropState(Dictionary data)
    {
        // Missing keys default to false, matching the state OnRefresh leaves.
        zombieCamp = data.GetValueOrDefault("zombieCamp", false).AsBool();
        _exploded = data.GetValueOrDefault("exploded", false).AsBool();
    }
}
