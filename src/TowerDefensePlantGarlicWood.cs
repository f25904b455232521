/*
 * Shows a light only at night while the MapEffect setting is on. It also reacts to each attack:
 * wearers of SpecialHelmet deal plain hurt that skips invincibility, Eat attacks hurt and garlic
 * the attacker, and Chomp or Smash destroy the plant.
 */
using Godot;

[Tool]
public partial class TowerDefensePlantGarlicWood : TowerDefensePlant
{
	private PointLight2D _light;

	public override void _Ready()
	{
		base._Ready();
		if (!Engine.IsEditorHint())
		{
			_light = GetNode<PointLight2D>("%Light");
		}
	}

	public override void BatchUpdate(double delta)
	{
		if (!Engine.IsEditorHint())
		{
			base.BatchUpdate(delta);
			if (GodotObject.IsInstanceValid(_light))
			{
				// This is checked on every batch tick, so changes to night or the MapEffect
				// setting show without a reload.
				_light.Visible = TowerDefenseManager.GetMapIsNight() && GameSaveManager.Instance.GetConfigValue("MapEffect").AsBool();
			}
		}
	}

	public override void AttackDeal(TowerDefenseCharacter character, string type, double num)
	{
		base.AttackDeal(character, type, num);
		if (GodotObject.IsInstanceValid(character))
		{
			if (character.instance.ArmorHas("SpecialHelmet"))
			{
				SkipInvincibleHurt(num, true);
				return;
			}
			switch (type)
			{
			case "Eat":
				// Each bite costs at least 10; num 4 becomes 10, while num 25 stays 25.
				SkipInvincibleHurt(Mathf.Max(10.0, num), true);
				character.Garlic();
				break;
			case "Chomp":
			case "Smash":
				Destroy();
				break;
			}
		}
	}
}
