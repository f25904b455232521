/*
 * Stores fire interval, shot count and projectile name in fields and forwards them to the runtime
 * fire component once _Ready has fetched it, by reassigning each field through its setter. Save
 * data round-trips all three values.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantGatlingCat : TowerDefensePlant
{
	private double _fireInterval = 2;

	[Export]
	public double fireInterval
	{
		get => _fireInterval;
		set
		{
			_fireInterval = value;
			if (!IsNodeReady() || _fireComponent == null)
				return;
			if (_fireComponent is { IsReleased: false })
				_fireComponent.fireInterval = (float)value;
		}
	}
	private int _fireNum = 2;

	[Export]
	public int fireNum
	{
		get => _fireNum;
		set
		{
			_fireNum = value;
			if (!IsNodeReady() || _fireComponent == null)
				return;
			if (_fireComponent is { IsReleased: false })
				_fireComponent.fireNum = value;
		}
	}
	private string _projectileName = "Pea";

	[Export]
	public string projectileName
	{
		get => _projectileName;
		set
		{
			_projectileName = value;
			if (!IsNodeReady() || _fireComponent == null)
				return;
			// Only the projectile of the first fire-check entry is renamed. With an empty list,
			// the name stays only in the field.
			if (_fireComponent is { IsReleased: false })
				if (_fireComponent.fireCheckList.Count > 0)
					((FireComponentProjectileSingle)_fireComponent.fireCheckList[0].projectile).projectileName =value;
		}
	}
	
	
	
	private FireComponent _fireComponent;
	public override void _Ready()
	{
		base._Ready();
		if (Engine.IsEditorHint())
			return;
		_fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
		// Reassigning runs each setter now that the component is set. projectileName takes effect
		// only if fireCheckList is already populated.
		fireInterval = _fireInterval;
		fireNum = _fireNum;
		projectileName = _projectileName;
	}

	public override Godot.Collections.Dictionary ExportVariantSave()
	{
		return new Godot.Collections.Dictionary
		{
			["fireNum"] = fireNum,
			["projectileName"] = projectileName,
			["fireInterval"] = fireInterval
		};
	}

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		// Missing keys fall back to the field defaults: 2 shots, a "Pea" projectile and a 2-second
		// interval.
		fireNum = data.ContainsKey("fireNum") ? data["fireNum"].AsInt32() : 2;
		projectileName = data.ContainsKey("projectileName") ? data["projectileName"].AsString() : "Pea";
		fireInterval = data.ContainsKey("fireInterval") ? data["fireInterval"].AsDouble() : 2;
	}
	
	
}
