/*
 * Stores a rest time and hands it to the runtime cannon component, but only after _Ready has
 * fetched that component and while it is not released; saves carry the value under "restTime".
 */
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;
using Node = Godot.Node;

[Tool]
[GlobalClass]
public partial class TowerDefensePlantPumpkinCannon : TowerDefensePlant
{
	public CannonComponent cannonComponent;

	private double _restTime = 30;
	[Export] public double restTime
	{
		get => _restTime;
		set
		{
			_restTime = value;
			// Sets made before _Ready, or in the editor where the component is never fetched, only
			// store the value.
			if (!IsNodeReady() || cannonComponent == null)
				return;
			if (cannonComponent?.IsReleased == false)
				cannonComponent.restTime = (float)value;
		}
	}
	
	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint())
			return;
		cannonComponent = componentManager.GetRuntime<CannonComponent>();
	}

	public override Dictionary ExportVariantSave() => new()
	{
		["restTime"] = restTime
	};

	public override void ImportVariantSave(Dictionary data)
	{
		// Assigning through the property also updates the cannon, and a missing key yields 30.
		restTime = data.GetValueOrDefault("restTime", 30).AsDouble();
	}
}
