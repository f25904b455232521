using Godot;
using Godot.Collections;

/// <summary>
/// Ice sun. On collect it slows & deals damage to the opposing camp and hastes friendly characters in range.
/// </summary>
[GlobalClass]
public partial class TowerDefenseSunIce : TowerDefenseSunBase
{
    public const string HasteKey = "IceSunHaste";
    /// <summary>
    /// Haste doubles the time scale for 8 seconds.
    /// </summary>
    private const double HasteTimeScale = 2; // x2
    private const double HasteTime = 8; // 8s

    public bool zombieCamp;

    private bool _collected;

    public override string GetGroupName() => "IceSun";

    public override ObjectManagerConfig.OBJECT GetPoolKey() => ObjectManagerConfig.OBJECT.SUN_ICE;

    public override long GetCollectValue()
    {
        // On the zombie side the value is negated, so a sunNum of 50 yields -50.
        return zombieCamp ? -sunNum : sunNum;
    }

    /// <summary>
    /// Ice sun should not auto-collect.
    /// </summary>
    public override bool ShouldAutoCollect()
    {
        // Forced false before the base check, so the base never sees auto-collect enabled.
        autoCollect = false;
        return base.ShouldAutoCollect();
    }

    public override void OnReady()
    {
        dieDownTimer.Timeout += DieDown;
    }

    /// <summary>
    /// Ice sun cannot die down due to natural decay channels.
    /// </summary>
    public override bool OnDieDown()
    {
        return false;
    }

    public override void DieDown()
    {
        // Once collection has started, a late timer tick must not collect or expire it again.
        if (isCollect) return;

        // With the SunCollect feature on, expiry collects the sun and applies its effects instead
        // of removing it.
        if (GameSaveManager.Instance.GetFeatureValue("SunCollect") != 0)
        {
            Collection();
            return;
        }

        base.DieDown();
    }

    public override void OnRefresh()
    {
        // Pooled instances are reused, so side and collect flag must be cleared or a reused sun
        // would never act.
        gridPos = new Vector2I(-1, -1);
        zombieCamp = false;
        _collected = false;
    }

    public override void OnCollectStart()
    {
        // Set before the authority check, so every peer marks the sun collected even though only
        // the authority applies effects.
        if (_collected) return;
        _collected = true;

        // slow + damage and friendly haste are server authority
        if (!TowerDefenseManager.HasGameplayAuthority) return;

        var pos = sprite.GlobalPosition;
        gridPos = TowerDefenseManager.Instance.GetMapGridPos(pos);
        // The same camp picks both the slow targets and the side whose plants get hasted.
        var camp = zombieCamp
            ? TowerDefenseEnum.CHARACTER_CAMP.FOE
            : TowerDefenseEnum.CHARACTER_CAMP.FRIENDLY;

        // Slow + deal a bit of damage to the opposite camp (range 1)
        TowerDefenseExplode.CreateExplode(
            pos,
            new Vector2(1.5f, 1.5f),
            new Array<TowerDefenseCharacterEventBase>
            {
                new TowerDefenseCharacterEventHurt { num = 20 },
                new TowerDefenseCharacterEventAddBuff
                {
                    buffList = new Array<TowerDefenseCharacterBuffConfig>
                    {
                        new TowerDefenseCharacterBuffFrozen
                        {
                            time = 3,
                            iceSpeedDownTime = 15,
                        }
                    }
                }
            },
            campType: camp);

        // Haste friendly camp in range (1x1 around sun)
        foreach (var characterVariant in TowerDefenseManager.Instance.GetCampFriendly(camp, true, true))
        {
            var character = characterVariant.AsGodotObject() as TowerDefenseCharacter;
            // The type test also rejects a null from the failed cast, so the member reads below
            // never see null.
            if (character is not TowerDefensePlant
                || character is TowerDefensePlantBowlingBase
                || character.IsEffectImmune
                || character.IsDie()
                || character.isDestroy) continue;
            // Only characters with the Water element flag set are hasted.
            if ((character.instance.elementFlags & (int)TowerDefenseCharacterConfig.ElementFlags.Water) == 0) continue;
            // Only characters overlapping the single grid cell under the sun qualify.
            if (!character.IsInGridArea(gridPos, Vector2I.One)) continue;

            character.BuffAdd(new TowerDefenseCharacterBuffOverallHaste
            {
                key = HasteKey,
                timeScaleValue = HasteTimeScale,
                time = HasteTime,
                stackTime = true,
            });
        }
    }

    public override Dictionary ExportDropState() => new()
    {
        ["zombieCamp"] = zombieCamp,
        ["collected"] = _collected,
    };

    public override void ImportDropState(Dictionary data)
    {
        zombieCamp = data.GetValueOrDefault("zombieCamp", false).AsBool();
        // Missing keys fall back to false, matching a freshly refreshed sun.
        _collected = data.GetValueOrDefault("collected", false).AsBool();
    }
}
