/*
 * A plant that checks its own grid cell on a repeating "Scan" timer for a same-camp plant whose
 * MagnetComponent holds armor, ends that magnet's breakdown, and then digests for a fixed time.
 * _Ready fetches the timer component and subscribes Timeout, and _ExitTree unsubscribes it.
 * BatchUpdate either counts the digest down or starts the scan timer if it is not running, and
 * Timeout scans and then rearms that timer. The digest flag and the remaining time are the only
 * state that is saved and restored.
 */
using Godot;
using System.Collections.Generic;

[Tool]
public partial class TowerDefensePlantMagnetPot : TowerDefensePlant
{
    /// <summary>
    /// Digest length in seconds, counted down in BatchUpdate and scaled by GetTimerTimeScale(true).
    /// </summary>
    public const double DigestTime = 20.0;
    public const string ShootClip = "Shooting";
    public const string DigestClip = "NonactiveIdle2";
    /// <summary>
    /// Seconds between scans, also passed as the third SetAnimation argument in FinishDigest.
    /// </summary>
    private const double ScanInterval = 0.2;

    /// <summary>
    /// Stays null in the editor because _Ready returns before fetching it, hence the null guards
    /// below.
    /// </summary>
    private CharacterTimerComponent _timerComponent;
    /// <summary>
    /// Remaining digest seconds, which only matter while _digesting is true.
    /// </summary>
    private double _digestTimer;
    private bool _digesting;

    public bool IsDigesting => _digesting;

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;

        _timerComponent = componentManager.GetRuntime<CharacterTimerComponent>("character.timer");
        BindBattlefieldAbilities();
    }

    protected override void BindBattlefieldAbilities()
    {
        // The comparison is false both for null and for a released component, so only a live
        // component gets the handler.
        if (_timerComponent?.IsReleased == false)
        {
            _timerComponent.OnTimeout += Timeout;
        }
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Uses the same guard as the subscription, so the handler is only removed where it could
        // have been added.
        if (_timerComponent?.IsReleased == false)
        {
            _timerComponent.OnTimeout -= Timeout;
        }
    }

    public override void BatchUpdate(double delta)
    {
        base.BatchUpdate(delta);
        if (Engine.IsEditorHint()) return;
        if (!TowerDefenseManager.Instance.IsGameRunning()) return;
        if (!inGame) return;

        // Already digesting: count down, then free up and resume scanning.
        if (_digesting)
        {
            // For example, a delta of 0.1 at a scale of 2 removes 0.2, so a fresh 20-second digest
            // ends after 100 updates.
            _digestTimer -= delta * GetTimerTimeScale(true);
            if (_digestTimer <= 0.0) FinishDigest();
            return;
        }

        if (_timerComponent == null) return;
        // Starts the scan loop lazily, and Timeout keeps it going from then on.
        if (!_timerComponent.IsRunning("Scan"))
        {
            _timerComponent.Run("Scan", ScanInterval);
        }
    }

    public void Timeout(string timerName)
    {
        if (timerName == "Scan")
        {
            // The scan timer keeps cycling during a digest, so this flag check is what stops a
            // second armor from being taken.
            if (TowerDefenseManager.HasGameplayAuthority && !_digesting)
            {
                ScanCellMagnetPlants();
            }
            // Rearms the timer even when the scan was skipped, so scanning resumes with no wait
            // once the digest ends.
            _timerComponent.Run("Scan", ScanInterval);
        }
    }

    /// <summary>
    /// Scans the pot's cell for a same-camp magnet plant that is currently
    /// holding an armor piece and takes that armor. On a hit the pot plays its
    /// Shooting animation followed by the looping NonactiveIdle2 animation and
    /// digests for <see cref="DigestTime"/>.
    /// </summary>
    public void ScanCellMagnetPlants()
    {
        if (!GodotObject.IsInstanceValid(cell)) return;
        List<TowerDefenseCharacter> chars = cell.GetCharacterList();
        foreach (TowerDefenseCharacter ch in chars)
        {
            // Skips the pot itself and any character that is gone, dead or destroyed.
            if (!GodotObject.IsInstanceValid(ch) || ch == this || ch.isDestroy || ch.IsDie()) continue;
            if (ch.IsEffectImmune) continue;
            if (ch is not TowerDefensePlant) continue;
            if (ch.camp != camp) continue;
            MagnetComponent magnet = ch.componentManager?.GetRuntime<MagnetComponent>();
            // Only a magnet that currently holds a valid armor piece is a target.
            if (magnet == null || !GodotObject.IsInstanceValid(magnet.breakDownArmor)) continue;

            // Take the armor by finishing the magnet's breakdown early.
            magnet.BreakDownOver();
            StartDigest();
            // Stops after the first match, so each digest takes exactly one armor.
            return;
        }
    }

    public void StartDigest()
    {
        _digesting = true;
        _digestTimer = DigestTime;
        if (GodotObject.IsInstanceValid(sprite))
        {
            // Shooting plays once and the digest loop is queued after it.
            sprite.SetAnimation(ShootClip, false, 0.0);
            sprite.AddAnimation(DigestClip, 0.0, true, 0.0);
        }
    }

    /// <summary>Ends the digest and frees the pot up to hunt other magnets again.</summary>
    public void FinishDigest()
    {
        _digesting = false;
        _digestTimer = 0.0;
        if (GodotObject.IsInstanceValid(sprite)
            && !string.IsNullOrEmpty(idleAnimeClip))
        {
            // The idle clip is restored only when one is configured, and the sprite otherwise
            // keeps the digest loop.
            sprite.SetAnimation(idleAnimeClip, true, ScanInterval);
        }
    }

    public override Godot.Collections.Dictionary ExportVariantSave()
    {
        return new Godot.Collections.Dictionary
        {
            { "digesting", _digesting },
            { "digestTimer", _digestTimer },
        };
    }

    public override void ImportVariantSave(Godot.Collections.Dictionary data)
    {
        // Missing keys load as not digesting with zero time left.
        _digesting = data.GetValueOrDefault("digesting", false).AsBool();
        _digestTimer = data.GetValueOrDefault("digestTimer", 0.0).AsDouble();
        if (_digesting)
        {
            // Restore the digesting visuals; the countdown resumes in BatchUpdate.
            if (GodotObject.IsInstanceValid(sprite))
                sprite.SetAnimation(DigestClip, true, 0.0);
        }
    }
}
