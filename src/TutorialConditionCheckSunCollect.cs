/*
 * Tutorial condition that, after Enter subscribes to the sun feature's collect event, adds up
 * collected sun and passes once the total reaches num.
 */
using Godot;

[GlobalClass]
public partial class TutorialConditionCheckSunCollect : TutorialConditionConfig
{

	[Export]
	public int num = 25;

	public long currentNum = 0;



	/*----------------------------*/




	public override void Init(Godot.Collections.Dictionary data)
	{
		base.Init(data);

		// When "Num" is missing, num becomes 1, not the exported 25.
		num = data.GetValueOrDefault("Num", 1).AsInt32();
	}
	public override void Enter()
	{
		base.Enter();

		var sunFeature = TowerDefenseManager.Instance.GetSunFeature();
		if (GodotObject.IsInstanceValid(sunFeature))
		{
			sunFeature.OnSunCollect += SunCollect;
		}

		return;
	}
	public override bool Step()
	{
		return currentNum >= num;
	}
	public void SunCollect(long amount)
	{
		currentNum += amount;
	}
}
