/*
 * Unlock condition that passes when the key is "Unlock", or when the saved level has a positive
 * Finish value.
 */
using Godot;

[GlobalClass]
public partial class UnlockConditionLevelFinishConfig : UnlockConditionBaseConfig
{

	[Export]
	public string levelSaveKey = "";



	/*-------------------------*/




	public override bool Check()
	{
		if (levelSaveKey == "Unlock")
		{
			return true;
		}

		// A missing "Key" entry or "Finish" value reads as 0, so unplayed levels fail.
		return GameSaveManager.Instance.GetLevelValue(levelSaveKey).GetValueOrDefault("Key", new Godot.Collections.Dictionary()).AsGodotDictionary().GetValueOrDefault("Finish", 0d).AsDouble() > 0;
	}
}
