/*
 * Configures a tower-defense plant's runtime fire component, switches sprite filters to match each
 * projectile, and saves and restores the fire settings. _Ready fetches the component, then pushes
 * the stored interval and count into it through the property setters, then subscribes to its
 * projectile and volley events. _ExitTree removes those subscriptions.
 */
using Godot;

/// <summary>
/// 昴日星官阿寒
/// </summary>
[Tool]
public partial class TowerDefensePlantKabbageTail : TowerDefensePlant
{
	public FireComponent fireComponent;

	private double _fireInterval = 1.5f;
	[Export]
	public double fireInterval
	{
		get => _fireInterval;
		set
		{
			_fireInterval = value;
			// Before the node is ready or the component exists, the value is only stored; _Ready
			// applies it later.
			if (IsNodeReady() is false || fireComponent is null)
				return;
			if (fireComponent is not null && fireComponent.IsReleased is false)
				fireComponent.fireInterval = (float)value;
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
			if (IsNodeReady() is false || fireComponent is null)
				return;
			if (fireComponent is not null && fireComponent.IsReleased is false)
				fireComponent.fireNum = value;
		}
	}

	public override void _Ready() //Called when the node is added to the scene for the first time.
	{
		base._Ready();
		// In the editor no component is fetched, so the setters only store values and no events
		// are bound.
		if (Engine.IsEditorHint()) return;

		fireComponent = componentManager.GetRuntime<FireComponent>("character.fire");
		// Assigning the backing values to their own properties runs the setters, so values set
		// before readiness reach the component; this needs fireComponent assigned first.
		fireInterval = _fireInterval;
		fireNum = _fireNum;
		BindBattlefieldAbilities();
	}

	/// <summary>
	/// 初始化角色战场技能（将技能绑定至战场）
	/// </summary>
	protected override void BindBattlefieldAbilities()
	{
		if (fireComponent is not null && fireComponent.IsReleased is false)
		{
			//射击
			//确认投掷物内容
			fireComponent.OnConfirmProjectile += ConfirmProjectile;
			fireComponent.OnFireVolley += FireVolley;
		}
	}

	#region 通用角色回调
	public override void _ExitTree()
	{
		base._ExitTree();
		//射击
		if (fireComponent is not null && fireComponent.IsReleased is false)
		{
			fireComponent.OnConfirmProjectile -= ConfirmProjectile;
			fireComponent.OnFireVolley -= FireVolley;
		}
	}
	#endregion

	#region 射击
	/// <summary>
	/// 确认投掷物
	/// </summary>
	public virtual void ConfirmProjectile(int projectileId, TowerDefenseProjectileCreateData projectileData)
	{
		var projectileName = projectileData.projectileName.ToString();
		// All three filters are cleared first so only the matching one is on; an unknown name
		// leaves all of them off.
		sprite.SetFliters(["anim_cabbage", "corn", "anim_butter"], false);
		switch (projectileName)
		{
			case "Butter":
				sprite.SetFliters(["anim_butter"]);
				break;
			case "Cabbage":
				sprite.SetFliters(["anim_cabbage"]);
				break;
			case "Kernal":
				sprite.SetFliters(["corn"]);
				break;
		}
	}
	/// <summary>
	/// 射击一轮
	/// </summary>
	public virtual void FireVolley(ulong randomSeed)
	{
		// Every volley turns all three projectile filters off again.
		sprite.SetFliters(["anim_cabbage", "corn", "anim_butter"], false);
	}
	#endregion

	#region 存档相关
	public override Godot.Collections.Dictionary ExportVariantSave()
	{
		return new Godot.Collections.Dictionary()
		{
			{"fireNum",fireNum},
			{"fireInterval",fireInterval},
		};
	}
	public override void ImportVariantSave(Godot.Collections.Dictionary data)
	{
		// Missing keys fall back to 2 and 1.5, the same as the field defaults.
		fireNum = data.GetValueOrDefault("fireNum", 2).AsInt32();
		fireInterval = data.GetValueOrDefault("fireInterval", 1.5f).AsDouble();
	}
	#endregion
}
