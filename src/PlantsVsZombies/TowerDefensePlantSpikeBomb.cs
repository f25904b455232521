/*
 * When the explode component starts its explosion, the plant fires a full ring of spiked
 * projectiles outward from its own position. _Ready looks up the component and calls
 * BindBattlefieldAbilities to subscribe FireSpikeballs. This is skipped in the editor and in
 * preview mode, and _ExitTree unsubscribes. Firing happens only where this instance has gameplay
 * authority.
 */
namespace PlantsVsZombies;

using global::Godot;

[Tool]
public partial class TowerDefensePlantSpikeBomb : TowerDefensePlant
{
	/// <summary>
	/// One creation config is reused for every ball, and its overridePenetrateNum flag makes
	/// penetrateNum 3 take effect.
	/// </summary>
	private readonly TowerDefenseProjectileCreateData _spikeball = new("SpikeBombBall")
	{
		size = new Vector2(26, 26),
		collisionFlags = 1,
		damageFlags = 2,
		fireMethodFlags = 1 << 0 | 1 << 2,
		overridePenetrateNum = true,
		penetrateNum = 3
	};

	private ExplodeComponent _explode;

	public override void _Ready()
	{
		base._Ready();

		if (Engine.IsEditorHint() || editorPreviewMode)
			return;
		_explode = componentManager.GetRuntime<ExplodeComponent>();
		BindBattlefieldAbilities();
	}

	protected override void BindBattlefieldAbilities()
	{
		if (_explode?.IsReleased ?? true)
			return;
		// Removing the handler before adding it means repeated binding still leaves exactly one
		// subscription.
		_explode.OnExplodeStart -= FireSpikeballs;
		_explode.OnExplodeStart += FireSpikeballs;
	}

	public override void _ExitTree()
	{
		if (_explode != null)
			_explode.OnExplodeStart -= FireSpikeballs;
		base._ExitTree();
	}

	private void FireSpikeballs()
	{
		if (!TowerDefenseManager.HasGameplayAuthority)
			return;
		var muzzle = GetLogicalGlobalPosition();
		var spawnOverrides = new BulletFieldSpawnOverrides
		{
			checkAllOverride = true,
			checkHeightOverride = false
		};
		// Exploding once launches 18 independent spiked balls, spaced 20 degrees apart.
		for (var i = 0; i < 18; i++)
		{
			// For i = 9 the angle is 180 degrees, so that ball heads left. 18 steps cover the
			// whole circle.
			var velocity = Vector2.Right.Rotated(Mathf.DegToRad(i * 20f));
			// The unit direction is scaled to a speed of 360.
			FireComponent.CreateProjectilePosition(this, null, 0, muzzle, velocity * 360f, _spikeball,
				_spikeball.collisionFlags, camp, spawnOverrides: spawnOverrides);
		}
	}
}
