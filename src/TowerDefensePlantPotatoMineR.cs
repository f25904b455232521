/*
 * A Godot plant node whose ready time is pushed into a potato component and whose explode
 * component's event is bound to a handler. Outside the editor, _Ready fetches both components,
 * then binds the event, which _ExitTree unbinds.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantPotatoMineR : TowerDefensePlant
{
	[Export]
	public double readyTime
	{
		get => _readyTime;
		set
		{
			_readyTime = value;
			// Before the node is ready, the value is only stored; _Ready later copies it into the
			// component.
			if (!IsNodeReady() || (_potatoComponent?.IsReleased ?? true)) return;
			if (_potatoComponent?.IsReleased == false)
				_potatoComponent.readyTime = (float)value;
		}
	}

	double _readyTime = 15;

	PotatoComponent _potatoComponent;
	ExplodeComponent _explodeComponent;

	public override void _Ready()
	{
		base._Ready();
		// In the editor the components are never fetched, so the setter only stores values.
		if (Engine.IsEditorHint()) return;

		#region 蓝图代码

		_potatoComponent = componentManager.GetRuntime<PotatoComponent>();
		if (_potatoComponent?.IsReleased == false)
			_potatoComponent.readyTime = (float)readyTime;
		_explodeComponent = componentManager.GetRuntime<ExplodeComponent>();

		#endregion

		BindBattlefieldAbilities();
	}

	protected override void BindBattlefieldAbilities()
	{
		#region 蓝图代码

		if (_explodeComponent?.IsReleased == false)
			_explodeComponent.OnExplode += Explode;

		#endregion
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		if (_explodeComponent?.IsReleased == false)
			_explodeComponent.OnExplode -= Explode;
	}

	#region 蓝图代码

	public void Explode()
	{

	}

	public void ReadyRise()
	{
		if (_potatoComponent?.IsReleased == false)
			_potatoComponent.ReadyRise();
	}


	public override Godot.Collections.Dictionary ExportVariantSave() => new()
	{
		{ nameof(readyTime), readyTime },
	};

	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		// A missing key keeps the current value, and the assignment runs the setter, so a ready
		// component is updated too.
		readyTime = data.GetValueOrDefault(nameof(readyTime), readyTime).AsDouble();
	}

	#endregion
}
