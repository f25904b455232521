/*
 * When the explode component fires OnExplode, the plant removes itself from its cell. It then
 * plants a "PlantSquash" copy in every plantable cell of the 3x3 block around its grid position
 * and publishes each spawn. The handler is subscribed in _Ready and again in _EnterTree on later
 * re-entries, and removed in _ExitTree. Only instances with gameplay authority spawn anything.
 */
namespace PlantsVsZombies;

using global::Godot;


[Tool]
[GlobalClass]
public partial class TowerDefensePlantSquashBomb : TowerDefensePlant
{
	private ExplodeComponent _explodeComponent;

	public override void _Ready()
	{
		base._Ready();

		if (Engine.IsEditorHint() || editorPreviewMode)
			return;
		_explodeComponent = componentManager.GetRuntime<ExplodeComponent>();
		_explodeComponent.OnExplode += Explode;
	}

	public override void _EnterTree()
	{
		base._EnterTree();

		if (!IsNodeReady() || Engine.IsEditorHint() || editorPreviewMode)
			return;
		// On first entry _EnterTree runs before _Ready, so the IsNodeReady check skips it. Later
		// re-entries restore the handler removed in _ExitTree.
		if (_explodeComponent?.IsReleased == false)
			_explodeComponent.OnExplode += Explode;
	}

	public override void _ExitTree()
	{
		base._ExitTree();

		if (_explodeComponent?.IsReleased == false)
			_explodeComponent.OnExplode -= Explode;
	}

	public void Explode()
	{
		if (!TowerDefenseManager.HasGameplayAuthority)
			return;
		var squashPacket = TowerDefenseManager.GetPacketConfig("PlantSquash")?.CreateSpawnRuntimeCopy();
		// Without a valid packet copy, nothing is removed or planted.
		if (!GodotObject.IsInstanceValid(squashPacket))
			return;
		// Hypnosis carries over to the spawned squashes only when sandbox teams are not in use.
		squashPacket.overrideHypnoses = !UsesSandboxTeams && instance.hypnoses;
		// If no cell reference is held, the map cell at gridPos is used instead.
		var sourceCell = GodotObject.IsInstanceValid(cell) ? cell : TowerDefenseManager.GetMapCell(gridPos);
		if (GodotObject.IsInstanceValid(sourceCell))
			sourceCell.RemoveCharacter(this);
		// Offsets -1..1 on both axes give 9 cells, centre included. For gridPos (4,2) these are
		// columns 3–5 and rows 1–3.
		for (int y = -1; y <= 1; y++)
		{
			for (int x = -1; x <= 1; x++)
			{
				var position = gridPos + new Vector2I(x, y);
				var targetCell = TowerDefenseManager.GetMapCell(position);
				if (!GodotObject.IsInstanceValid(targetCell)
					|| !targetCell.CanPacketPlant(squashPacket, false, false, true))
					continue;
				// An economy-owned plant plants under its owner's account. Otherwise the default
				// account id is used.
				var createdSquash = HasEconomyOwner
					? squashPacket.Plant(EconomyOwnerAccountId, position, false, false, false, null)
					: squashPacket.Plant(position, false, false, default(EconomyAccountId),
						false, false, null);
				if (!GodotObject.IsInstanceValid(createdSquash))
					continue;
				InheritSandboxTeam(createdSquash);
				var spawnPayload = new global::Godot.Collections.Dictionary
				{
					["plant_play_audio"] = false
				};
				TowerDefenseManager.PublishSpawnedCharacter("PlantSquash", createdSquash,
					false, 0, false, "", spawnPayload);
			}
		}
	}
}
