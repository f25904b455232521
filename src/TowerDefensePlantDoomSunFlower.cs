/*
 * Runs a Doom Sun-flower that can be stacked once by planting another on top. The stack level, 0
 * or 1, sets the sprite and shadow scale, the amount the ProduceComponent yields and the damage of
 * the single death explosion. The level and the exploded flag are shared by the save and network
 * export and import paths. Import reapplies the visuals.
 */
using Godot;
using Godot.Collections;

[Tool]
[GlobalClass]
public partial class TowerDefensePlantDoomSunFlower : TowerDefensePlant
{
	private ProduceComponent _produce;
	private ExplodeComponent _explode;
	private int _stacks;
	private bool _deathExploded;
	private Vector2 _shadowBaseScale = Vector2.One;
	private bool _shadowBaseCaptured;

	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint() || editorPreviewMode)
		{
			CaptureShadowBaseScale();
			ApplyStack();
			return;
		}
		_produce = componentManager.GetRuntime<ProduceComponent>();
		_explode = componentManager.GetRuntime<ExplodeComponent>();
		CaptureShadowBaseScale();
		ApplyStack();
	}

	/// <summary>
	/// Only another Doom Sun-flower stacks. A level-0 target is flagged to skip its destroy logic
	/// and this plant takes level 1. If the target was already stacked, this plant flags and
	/// destroys itself, so the level never exceeds one.
	/// </summary>
	public override void Cover(TowerDefenseCharacter character)
	{
		if (character is not TowerDefensePlantDoomSunFlower plant)
		{
			return;
		}
		if (plant._stacks < 1)
		{
			plant.skipDestroySet = true;
		}
		instance.wakeUp = plant.instance.wakeUp;
		_stacks = 1;
		ApplyStack();
		if (plant._stacks >= 1)
		{
			skipDestroySet = true;
			Destroy(true);
		}
	}

	private void ApplyStack()
	{
		// Level 0 gives scale 1, production 25 and explosion 500. Level 1 gives 1.2, 75 and 1800.
		var scaleMultiplier = _stacks == 0 ? 1f : 1.2f;
		if (GodotObject.IsInstanceValid(sprite))
		{
			sprite.Scale = Vector2.One * scaleMultiplier;
		}
		CaptureShadowBaseScale();
		if (shadowComponent is { IsReleased: false })
		{
			shadowComponent.saveShadowScale = _shadowBaseScale * scaleMultiplier;
			shadowComponent.MarkDirty();
		}
		else if (GodotObject.IsInstanceValid(shadowSprite))
		{
			shadowSprite.Scale = _shadowBaseScale * scaleMultiplier;
		}
		if (_produce is { IsReleased: false })
		{
			_produce.num = _stacks == 0 ? 25 : 75;
		}
	}

	/// <summary>
	/// Runs at most once, so repeated ApplyStack calls scale from the same base. With a base of 1,
	/// the shadow is 1.2 each time, not 1.44.
	/// </summary>
	private void CaptureShadowBaseScale()
	{
		if (_shadowBaseCaptured)
		{
			return;
		}

		// Prefers the component's saved scale and falls back to the sprite's scale. If both are
		// zero, it keeps Vector2.One.
		var baseScale = Vector2.Zero;
		if (shadowComponent is { IsReleased: false })
		{
			baseScale = shadowComponent.saveShadowScale;
		}
		if (baseScale.LengthSquared() <= 0.0f && GodotObject.IsInstanceValid(shadowSprite))
		{
			baseScale = shadowSprite.Scale;
		}
		if (baseScale.LengthSquared() > 0.0f)
		{
			_shadowBaseScale = baseScale;
		}
		_shadowBaseCaptured = true;
	}

	public override void DestroySet()
	{
		base.DestroySet();
		// Shoveling, suppressed deathrattles or no gameplay authority cancel the explosion. The
		// flag is set before the component check, so it never retries.
		if (_deathExploded || isShovel || suppressDeathrattles || !TowerDefenseManager.HasGameplayAuthority)
		{
			return;
		}
		_deathExploded = true;
		if (_explode is not { IsReleased: false })
		{
			return;
		}
		_explode.explodeEvent = new Array<TowerDefenseCharacterEventBase>
		{
			new TowerDefenseCharacterEventExplodeHurt { num = _stacks == 0 ? 500.0 : 1800.0 }
		};
		_explode.TriggerDeathExplosion();
	}

	public override Dictionary ExportVariantSave()
	{
		return new Dictionary
		{
			["stacks"] = _stacks,
			["deathExploded"] = _deathExploded
		};
	}

	public override void ImportVariantSave(Dictionary data)
	{
		_stacks = Mathf.Clamp(data.GetValueOrDefault("stacks", 0).AsInt32(), 0, 1);
		_deathExploded = data.GetValueOrDefault("deathExploded", false).AsBool();
		ApplyStack();
	}

	public override Dictionary ExportNetworkSpecialState() => ExportVariantSave();
	public override void ImportNetworkSpecialState(Dictionary data) => ImportVariantSave(data);
	/// <summary>
	/// Stacks are 0 or 1, and bit 4 marks the explosion. For example, stacked and exploded gives 5.
	/// </summary>
	public override int GetNetworkSpecialStateRevision() => _stacks | (_deathExploded ? 4 : 0);
}
