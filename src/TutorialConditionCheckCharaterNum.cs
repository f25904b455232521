/*
 * Tutorial condition that passes once the number of characters with a given name compares true
 * against a threshold, using an operator chosen in the editor or read from data in Init; Step
 * queries the manager again on each call.
 */
using Godot;
using System;

[GlobalClass]
public partial class TutorialConditionCheckCharaterNum : TutorialConditionConfig
{




	[Export]
	public string characterName = "";
	[Export(PropertyHint.Enum, ">,>=,==,<,<=")]
	public string method = ">";
	[Export]
	public int num = 1;




	/*----------------------------*/




	public override void Init(Godot.Collections.Dictionary data)
	{
		base.Init(data);

		characterName = data.GetValueOrDefault("CharacterName", "").AsString();
		method = data.GetValueOrDefault("Method", ">").AsString();
		num = data.GetValueOrDefault("Num", 1).AsInt32();
	}
	public override bool Step()
	{
		var manager = TowerDefenseManager.Instance;
		var characters = manager.GetCharacterFromName(characterName);

		// The count is on the left, so ">" with num 1 passes from two characters on; any other
		// method string falls through and returns false.
		switch (method)
		{
			case ">":
				return characters.Count > num;
			case ">=":
				return characters.Count >= num;
			case "==":
				return characters.Count == num;
			case "<":
				return characters.Count < num;
			case "<=":
				return characters.Count <= num;
		}

		return false;
	}
}
