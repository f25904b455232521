/*
 * Sunflower variant that triggers a one-time sun effect and then removes itself. Activation is
 * checked on each idle tick and on Spawn. On an idle tick the plant also starts its Explode clip,
 * and ApplyEffect asks the sun feature to apply or drain the effect, making 500 fallback sun when
 * that fails. When Explode finishes the plant hides, and with gameplay authority it destroys
 * itself. _effectApplied is exported and imported with the save so a restored plant does not
 * repeat the effect.
 */
using System.Collections.Generic;
using Godot;

[Tool]
public partial class TowerDefensePlantSunFlowerAngel : TowerDefensePlant
{
    private const long FallbackSunNum = 500;

    private bool _effectApplied;

    public override void _Ready()
    {
        base._Ready();

        if (!Engine.IsEditorHint() && !editorPreviewMode)
        {
            instance.canBeCollection = false;
        }
    }

    public override void IdleProcessing(double delta)
    {
        base.IdleProcessing(delta);

        if (!CanActivate())
        {
            return;
        }

        if (sprite.clip != "Explode")
        {
            PlayIdleActionAnimation("Explode", default, "Explode");
        }

        ApplyEffect();
    }

    public override void Spawn()
    {
        base.Spawn();

        if (CanActivate())
        {
            ApplyEffect();
        }
    }

    private bool CanActivate()
    {
        // Once _effectApplied is true the gate check is bypassed, so an already-triggered plant
        // keeps passing and keeps playing Explode until it is removed.
        return !Engine.IsEditorHint() && !editorPreviewMode && inGame && !IsProgressRestoreInFlight && !IsDie() && !isDestroy
               && TowerDefenseManager._IsGameRunning() && (_effectApplied || IsIzmOneShotGateOpen());
    }

    private void ApplyEffect()
    {
        if (IsEffectImmune || !TowerDefenseManager.HasGameplayAuthority || _effectApplied)
        {
            return;
        }

        // Set before the sun calls, so a later IdleProcessing or Spawn call cannot apply the
        // effect twice, even when the fallback path runs.
        _effectApplied = true;
        AudioManager.Instance.AudioPlay("Sun", AudioManagerEnum.TYPE.SFX, 0, true);

        TowerDefenseBattleFeatureSun sun = TowerDefenseManager.Instance.GetSunFeature();
        // The fallback runs when the sun feature is invalid or its Try method returns false.
        // `instance.hypnoses` selects drain instead of apply.
        if (!(IsInstanceValid(sun) && (instance.hypnoses ? sun.TryDrainAngelSunflower() : sun.TryApplyAngelSunflower())))
        {
            CreateFallbackSun(sun);
        }
    }

    private void CreateFallbackSun(TowerDefenseBattleFeatureSun sun)
    {
        Vector2 position = GetLogicalGlobalPosition();
        // Without hypnoses, a plain 500 sun drops under gravity. With hypnoses the boolean
        // argument becomes true, and the sun feature's type decides between that and a
        // sky-drop-style sun.
        if (!instance.hypnoses)
        {
            ReplicatedEventSunCreate(position, FallbackSunNum, false, TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY);
            return;
        }

        string sunType = IsInstanceValid(sun) ? sun.type : "Normal";
        if (string.IsNullOrWhiteSpace(sunType) || sunType == "Normal")
        {
            ReplicatedEventSunCreate(position, FallbackSunNum, true, TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY);
            return;
        }

        // Reaching here means sun was valid, because an invalid one yields "Normal" and returns
        // above. This is why sun.LocalAccountId can be read.
        TowerDefenseManager.CreateSunLikeSkyDrop(sun.LocalAccountId, position, FallbackSunNum, sunType,
                                                 TowerDefenseEnum.SUN_MOVING_METHOD.GRAVITY, true);
    }

    public override void AnimeCompleted(string clip)
    {
        base.AnimeCompleted(clip);
        if (clip != "Explode" || editorPreviewMode || !inGame)
        {
            return;
        }

        // Pausing and hiding happen on every peer, but only the gameplay authority destroys the
        // plant. suppressDeathrattles is set before Destroy so it is in effect during destruction.
        sprite.pause = true;
        Hide();
        if (!TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }

        suppressDeathrattles = true;
        Destroy(true);
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary { ["effectApplied"] = _effectApplied };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // A save without the key reads as false, leaving the effect unapplied.
        _effectApplied = data.GetValueOrDefault("effectApplied", false).AsBool();
    }
}
