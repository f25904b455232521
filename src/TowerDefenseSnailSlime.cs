/*
 * A slime patch on a map cell counts down a lifetime, then removes itself, fading its visual out
 * over the last seconds. The cell refers to its patch through cell.SnailSlime. A patch arriving
 * where a live one exists refreshes that one's lifetime and destroys itself, and LeaveAt also
 * refreshes before it spawns anything. Every write to Remaining runs RefreshFade, which starts a
 * tween to zero alpha once two seconds or less remain, or restores full alpha when time is added
 * back. BatchUpdate pauses and resumes that tween with the game.
 */
using Godot;
using Dictionary = Godot.Collections.Dictionary;

[Tool]
public partial class TowerDefenseSnailSlime : TowerDefenseGravestone
{
	public const double Lifetime = 20.0;
	public const double FadeDuration = 2.0;
	public const double SlowMultiplier = 0.5;

	/// <summary>
	/// Seconds left before removal. Writes go through Remaining so the fade state follows every
	/// change.
	/// </summary>
	private double _remaining = Lifetime;
	private Tween _fadeTween;
	private bool _fading;

	public double Remaining
	{
		get => _remaining;
		private set
		{
			_remaining = value;
			RefreshFade();
		}
	}

	/// <summary>
	/// Fades the transform point when it is valid, and otherwise the sprite group.
	/// </summary>
	private CanvasItem FadeVisual =>
		GodotObject.IsInstanceValid(transformPoint)
			? transformPoint
			: spriteGroup;

	private float VisualAlpha
	{
		get
		{
            CanvasItem visual = FadeVisual;
			// A missing visual reads as fully opaque, so RefreshFade does not reset it needlessly.
			return GodotObject.IsInstanceValid(visual) ? visual.Modulate.A : 1f;
		}
	}

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint() || editorPreviewMode || isShow || !inGame)
        {
            return;
        }

        RemoveFromGroup("Gravestone");
        instance.canBeCollection = false;
        instance.invincible = true;
        suppressDeathrattles = true;

        TowerDefenseSnailSlime existing = cell?.SnailSlime;
        // The existing patch's lifetime resets to 20 seconds, and this newcomer hides and destroys
        // itself, leaving the cell with its first patch.
        if (existing is not null && !existing.isDestroy && GodotObject.IsInstanceValid(existing) && !ReferenceEquals(existing, this))
        {
            existing.Remaining = Lifetime;
            Hide();
            Destroy(true);
            return;
        }

        if (cell is not null)
        {
            cell.SnailSlime = this;
        }
    }

	/// <summary>
	/// Refreshes a live patch on the cell to the full lifetime. Otherwise it creates a SnailSlime
	/// character at the cell centre, using the ground height taken at 0.5, and publishes it.
	/// </summary>
	internal static void LeaveAt(TowerDefenseCellInstance cell)
	{
		TowerDefenseSnailSlime existing = cell.SnailSlime;
		if (existing is not null && !existing.isDestroy && GodotObject.IsInstanceValid(existing))
		{
			existing.Remaining = Lifetime;
			return;
		}

		Vector2 position = TowerDefenseManager.Instance.GetMapCellPosCenter(cell.gridPos);
		TowerDefenseCharacter spawned = TowerDefenseCharacter.CreateCharacter(
			"SnailSlime",
			position,
			cell.gridPos,
			cell.GetGroundHeight(0.5));
		if (GodotObject.IsInstanceValid(spawned))
		{
			TowerDefenseManager.PublishSpawnedCharacter("SnailSlime", spawned, true);
		}
	}

	public override void BatchUpdate(double delta)
	{
		base.BatchUpdate(delta);
		if (!inGame || isShow || editorPreviewMode || isDestroy || !TowerDefenseManager.HasGameplayAuthority)
		{
			return;
		}

		bool running = TowerDefenseManager._IsGameRunning();
		// The tween follows the running state, so the fade does not advance while the game is
		// stopped.
		SyncFadePause(!running);
		if (!running)
		{
			return;
		}

		Remaining -= delta;
		// The small epsilon absorbs floating-point leftovers from repeatedly subtracting delta.
		if (Remaining <= 0.000001)
		{
			Destroy(true);
		}
	}

	private void RefreshFade()
    {
        if (Engine.IsEditorHint() || editorPreviewMode || isShow || !inGame || !TowerDefenseManager.HasGameplayAuthority)
        {
            return;
        }

        // Refreshing the lifetime once the fade has begun restores full alpha.
        if (_remaining > FadeDuration)
		{
			// Checking the alpha too catches a visual left dim when no fade is active.
			if (_fading || VisualAlpha < 0.999f)
			{
				ResetFade();
			}
			return;
		}

        if (_fading)
        {
            return;
        }

        if (_remaining <= 0.000001)
        {
            SetVisualAlpha(0f);
            return;
        }

		_fading = true;
        // For example, with 1.5 s left the alpha starts at 0.75 and the tween takes it to zero
        // over those 1.5 s; at exactly 2 s it starts at 1.
        SetVisualAlpha(Mathf.Clamp((float)(_remaining / FadeDuration), 0f, 1f));
        // CreateTween needs the node in the tree. Clearing _fading lets a later call start the
        // fade.
        if (!IsInsideTree())
        {
            _fading = false;
            return;
        }

        _fadeTween = CreateTween();
        _fadeTween.TweenProperty(FadeVisual, "modulate:a", 0f, (float)_remaining);
        // A tween made while the game is stopped starts paused, and SyncFadePause resumes it
        // later.
        if (!TowerDefenseManager._IsGameRunning())
        {
            _fadeTween.Pause();
        }
    }

    private void SyncFadePause(bool paused)
    {
        if (_fadeTween is null || !_fadeTween.IsValid())
        {
            return;
        }

        if (paused && _fadeTween.IsRunning())
        {
            _fadeTween.Pause();
        }
        else if (!paused && !_fadeTween.IsRunning())
        {
            _fadeTween.Play();
        }
    }

    private void ResetFade()
    {
        if (_fadeTween is not null && _fadeTween.IsValid())
        {
            _fadeTween.Kill();
        }

        _fadeTween = null;
        _fading = false;
        SetVisualAlpha(1f);
    }

    private void SetVisualAlpha(float alpha)
    {
        CanvasItem visual = FadeVisual;
        if (!GodotObject.IsInstanceValid(visual))
        {
            return;
        }

		Color color = visual.Modulate;
		color.A = alpha;
		visual.Modulate = color;
	}

    public override Dictionary ExportVariantSave()
    {
        return new Dictionary
        {
            ["remaining"] = Remaining,
        };
    }

    public override void ImportVariantSave(Dictionary data)
    {
        // Missing or non-finite values are ignored. Others are clamped to 0 to 20, and assigning
        // through Remaining updates the fade.
        if (data.TryGetValue("remaining", out Variant value) && double.IsFinite(value.AsDouble()))
        {
            Remaining = Mathf.Clamp(value.AsDouble(), 0.0, Lifetime);
        }
    }

    public override void _ExitTree()
    {
        // Kills the fade tween and clears the flag so nothing keeps animating a node that is
        // leaving the tree.
        if (_fadeTween is not null && _fadeTween.IsValid())
        {
            _fadeTween.Kill();
        }
        _fadeTween = null;
        _fading = false;

        // Only clear the shared cell reference if it still points at us; the
        // replacement may have already taken ownership.
        if (GodotObject.IsInstanceValid(cell) && ReferenceEquals(cell.SnailSlime, this))
        {
            cell.SnailSlime = null;
        }

        base._ExitTree();
    }
}
